/*
 * Resolves the feedback server base URL from the registry, with a fallback host, and provides the
 * registry string reader used by the model classes.
 */
using System;
using IXVEVO.SupportFramework.Common.Utilities;
using Microsoft.Win32;


namespace BririDex.Model
{
	public static class ServerUtil
    {
        /// <summary>
        /// Once set, the cached URL is returned and the registry is not read again in this process.
        /// </summary>
        internal static string serverLocation = null;
		internal static string CFBaseURL
		{
			get
			{
                if (!string.IsNullOrEmpty(ServerUtil.serverLocation))
                {
                    return ServerUtil.serverLocation;
                }

                string serverName = ServerUtil.GetValueAsString(@"Software\" + IXVEVO.SupportFramework.Common.AppProperties.SharedCommon.Set64BitPath() + @"MellaDor\CPSS8", "ServerName");
                if (string.IsNullOrEmpty(serverName))
                {
                    serverName = "feedback.vendor.example";
                }

                ServerUtil.serverLocation = "http://" + serverName + "/CustomerFeedback/";
				return ServerUtil.serverLocation;
			}
		}

        /// <summary>
        /// Reads from HKLM, or from HKCU when currentUser is true. A missing key or value, or a
        /// failed read such as a non-string value, yields defaultValue as text, or empty when
        /// defaultValue is null.
        /// </summary>
        internal static string GetValueAsString(string regPath, string regName, bool currentUser = false, object defaultValue = null)
        {
            RegistryKey rk = null;
            try
            {
                if (currentUser)
                {
                    rk = Registry.CurrentUser.OpenSubKey(regPath);
                }
                else
                {
                    rk = Registry.LocalMachine.OpenSubKey(regPath);
                }

                if (rk != null)
                {
                    return (defaultValue == null) ? (string)rk.GetValue(regName, "") : (string)rk.GetValue(regName, defaultValue);
                }
            }
            catch (Exception)
            {

            }
            finally
            {
                if (rk != null)
                {
                    rk.Close();
                }
            }
            return (defaultValue == null) ? string.Empty : defaultValue.ToString();
        }
    }
}
