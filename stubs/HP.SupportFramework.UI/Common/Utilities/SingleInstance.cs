// Stand-in for the support framework's SingleInstance: tells whether another copy of the running
// program is already up.
using System.Diagnostics;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    public static class SingleInstance
    {
        /// <summary>
        /// True when another process runs under this process's name.
        /// </summary>
        public static bool isTaskRunning()
        {
            Process current = Process.GetCurrentProcess();
            foreach (Process other in Process.GetProcessesByName(current.ProcessName))
            {
                if (other.Id != current.Id)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
