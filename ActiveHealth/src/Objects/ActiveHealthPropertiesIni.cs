/*
 * Static getters and setters over the inherited _INI_FILE for release mode, identity id and tuning
 * limits. Release mode and identity id are stored in the "General" section and the numeric limits
 * in "Debug". Reset and BackingFile expose the underlying file so callers can reload it or find
 * its path.
 */
using System;
using System.Diagnostics;

using log4net;

using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Utils;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Core.Enums;

namespace IXVEVO.ActiveHealth.Core.Objects
{
    internal class ActiveHealthPropertiesIni : BaseActiveHealthPropertiesIni
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof(ActiveHealthPropertiesIni));

        private const String LIMIT_THREADS = "MaxThreads";

        private const String MAX_HISTORY_SIZE = "MaxHistorySize";

        private const String MAX_JSON_SIZE = "MaxJsonSize";

        private const String HASH_BUCKET = "HashBucket";

        private const String RELEASE_MODE = "ReleaseMode";

        private const String COGNITO_IDENTITY_ID = "CognitoIdentityId";
        
        /// <summary>
        /// Path of the INI file these settings are read from and written to.
        /// </summary>
        internal static String BackingFile
        {
            get
            {
                return INI_PATH;
            }
        }
        
        /// <summary>
        /// Delegates to the INI file's own Reset.
        /// </summary>
        internal static void Reset()
        {
            _INI_FILE.Reset();
        }

        public static ReleaseMode ReleaseMode
        {
            get
            {
                // Matching is exact and case-sensitive: a missing setting, "prerelease" or any
                // other text returns UNASSIGNED.
                String mode = _INI_FILE.GetStringSetting("General", RELEASE_MODE, null);
                switch (mode)
                {
                    case "PRERELEASE":
                        return ReleaseMode.PRERELEASE;
                    case "RELEASE_COMMIT":
                        return ReleaseMode.RELEASE_COMMIT;
                    case "RELEASE_ROLLBACK":
                        return ReleaseMode.RELEASE_ROLLBACK;
                    default:
                        return ReleaseMode.UNASSIGNED;
                }
            }
            set
            {
                // Starts as "UNASSIGNED" so that UNASSIGNED, or any enum value not listed below,
                // is written as that text; the listed values round-trip through the getter
                // unchanged.
                String mode = "UNASSIGNED";
                switch (value)
                {
                    case ReleaseMode.PRERELEASE:
                        mode = "PRERELEASE";
                        break;
                    case ReleaseMode.RELEASE_COMMIT:
                        mode = "RELEASE_COMMIT";
                        break;
                    case ReleaseMode.RELEASE_ROLLBACK:
                        mode = "RELEASE_ROLLBACK";
                        break;
                }
                _INI_FILE.AddSetting("General", RELEASE_MODE, mode);
            }
        }

        public static String CognitoIdentityId
        {
            get
            {
                // Returns null when the setting is absent.
                return _INI_FILE.GetStringSetting("General", COGNITO_IDENTITY_ID, null);
            }
            set
            {
                _INI_FILE.AddSetting("General", COGNITO_IDENTITY_ID, value);
            }
        }

		public static int MaxConcurrentThreads
		{
			get
			{
                // int.MinValue marks "not set"; ActiveHealthProperties callers such as JsonBuilder
                // treat any value of zero or less as no override. The same sentinel is used by the
                // other integer settings below.
                return _INI_FILE.GetIntSetting("Debug", LIMIT_THREADS, int.MinValue);
			}
			set
			{
				_INI_FILE.AddSetting("Debug", LIMIT_THREADS, value);
			}
		}

        public static int MaxHistoryFileSize
        {
            get
            {
                // Read by JsonBuilder as a size in bytes.
                return _INI_FILE.GetIntSetting("Debug", MAX_HISTORY_SIZE, int.MinValue);
            }
            set
            {
                _INI_FILE.AddSetting("Debug", MAX_HISTORY_SIZE, value);
            }
        }

        public static int MaxJsonSize
        {
            get
            {
                return _INI_FILE.GetIntSetting("Debug", MAX_JSON_SIZE, int.MinValue);
            }
            set
            {
                _INI_FILE.AddSetting("Debug", MAX_JSON_SIZE, value);
            }
        }

        public static int HashBucket
        {
            get
            {
                return _INI_FILE.GetIntSetting("Debug", HASH_BUCKET, int.MinValue);
            }
            set
            {
                _INI_FILE.AddSetting("Debug", HASH_BUCKET, value);
            }
        }
    }
}
