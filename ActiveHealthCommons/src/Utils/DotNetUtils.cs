/*
 * Reports the newest .NET Framework found in the registry as "4.5", "4.0" or "3.5", falling back
 * to "Unknown/Other".
 */
using Microsoft.Win32;
using System;

namespace IXVEVO.ActiveHealth.Commons.Utils
{
    public class DotNetUtils
    {

        public enum DotNetVersions { DOTNET35, DOTNET40, DOTNET45 };

        /// <summary>
        /// Checks the v4 Client key first: Install equal to 1 plus any Release value means 4.5, and
        /// Install alone means 4.0. A missing key or value never matches, and registry exceptions
        /// are swallowed.
        /// </summary>
        public static string LatestVersion
        {
            get
            {
                try
                {
                    RegistryKey key4 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v4\\Client");        

                    if (key4 != null && key4.GetValue("Install", 0) as int? == 1 && key4.GetValue("Release") != null)
                    {
                        return "4.5";
                    }
                    else if (key4 != null && key4.GetValue("Install", 0) as int? == 1)
                    {
                        return "4.0";
                    }

                    RegistryKey key3_5 = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Microsoft\\NET Framework Setup\\NDP\\v3.5");

                    if (key3_5 != null && key3_5.GetValue("Install", 0) as int? == 1)
                    {
                        return "3.5";
                    }
                }
                catch (Exception) {                }

                return "Unknown/Other";
            }
        }

    }
}
