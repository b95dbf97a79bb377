// Stand-in for the support framework's OSInformation: the operating system's version string.
using System;

namespace IXVEVO.SupportFramework.Common.SystemInformation
{
    public static class OSInformation
    {
        public static string OSVersionString
        {
            get { return Environment.OSVersion.VersionString; }
        }
    }
}
