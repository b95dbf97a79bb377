/*
 * Reads control flags from the CPS configuration and gates transfers on them. Each call to
 * DoAuthorization rereads the file and throws AuthorizationControlException, carrying a
 * ControlInterventionLevel, for the first flag set to true; otherwise it marks the process
 * authorized. The flag and the checks share one static lock, so IsAuthenticated waits while a
 * check is running instead of reading a half-finished result.
 */
using IXVEVO.Smarttce.TransferInterface.CpsConfig;
using IXVEVO.Smarttce.TransferInterface.Utils;
using System;

namespace IXVEVO.Smarttce.TransferInterface.AuthorizationControl
{
    public class AuthorizationController
    {
        private const string ERROR_MESSAGE_APP_KILLED = "Transmission was suspended";
        private const string ERROR_MESSAGE_APP_DISABLED = "Transmission was temporarily disabled";
        private const string ERROR_MESSAGE_APP_UNINSTALL = "An uninstall was requested";
        private const string ERROR_MESSAGE_APP_DISABLE = "It was requested for the Application to be disabled";
        private const string ERROR_MESSAGE_UNABLE_DOWNLOAD_CONFIG = "Unable to download configuration file";

        private const string TRANSFER_DISABLED_PROPERTY = "TransferDataHold";
        private const string TRANSFER_KILLED_PROPERTY = "TransferDataStop";
        private const string APP_UNINSTALL_PROPERTY = "AppUninstall";
        private const string APP_DISABLE_PROPERTY = "AppDisable";

        /// <summary>
        /// Static, so a single authorization state is shared by every caller in the process.
        /// </summary>
        private static object _MUTEX = new object();
        private static bool _AUTHENTICATED = false;

        public static void DoAuthorization(ICpsProperties properties)
        {
            lock (_MUTEX)
            {                
                // Cleared first, so an order or a failed read below leaves the state unauthorized.
                _AUTHENTICATED = false;

                CpsConfigFile cpsConfigFile = new CpsConfigFile(properties, true);

                //uninstall request
                bool? appUninstallProp = cpsConfigFile.ReadBoolProperty(APP_UNINSTALL_PROPERTY);

                // A missing property reads as null and is treated like false.
                if (appUninstallProp != null && appUninstallProp == true)
                {
                    throw new AuthorizationControlException(ERROR_MESSAGE_APP_UNINSTALL, ControlInterventionLevel.UNINSTALL);
                }

                //deactivate request
                bool? appDisableProp = cpsConfigFile.ReadBoolProperty(APP_DISABLE_PROPERTY);

                if (appDisableProp != null && appDisableProp == true)
                {
                    throw new AuthorizationControlException(ERROR_MESSAGE_APP_DISABLE, ControlInterventionLevel.DISABLE);
                }

                //destroy/delete request
                bool? appDestroyedProp = cpsConfigFile.ReadBoolProperty(TRANSFER_KILLED_PROPERTY);

                if (appDestroyedProp != null && appDestroyedProp == true)
                {
                    throw new AuthorizationControlException(ERROR_MESSAGE_APP_KILLED, ControlInterventionLevel.STOP);
                }

                //temporal lock
                bool? transferDisabledProp = cpsConfigFile.ReadBoolProperty(TRANSFER_DISABLED_PROPERTY);

                if (transferDisabledProp != null && transferDisabledProp == true)
                {
                    throw new AuthorizationControlException(ERROR_MESSAGE_APP_DISABLED, ControlInterventionLevel.HOLD);
                }

                //sucessfully handled authentication
                _AUTHENTICATED = true;
            }
        }

        /// <summary>
        /// Returns the last completed result: false after any thrown order, true only after every
        /// flag was clear.
        /// </summary>
        public static bool IsAuthenticated
        {
            get
            {
                bool authenticated;

                lock (_MUTEX)
                {
                    authenticated = _AUTHENTICATED;
                }

                return authenticated;
            }
        }
    }

    /// <summary>
    /// InterventionLevel tells callers how to react; Message holds only readable text.
    /// </summary>
    public class AuthorizationControlException : Exception
    {
        public ControlInterventionLevel InterventionLevel { get; set; }

        public AuthorizationControlException(string message, ControlInterventionLevel interventionLevel) : base(message)
        {
            this.InterventionLevel = interventionLevel;
        }
    }
}

/// <summary>
/// Declared outside the namespace, so it is in the global namespace; its member order differs from
/// the check order, with values 0 to 3.
/// </summary>
public enum ControlInterventionLevel
{
    UNINSTALL, HOLD, STOP, DISABLE
}
