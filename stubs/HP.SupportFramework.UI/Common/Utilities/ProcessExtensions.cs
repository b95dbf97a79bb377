// Stand-in for the support framework's ProcessExtensions: the parent of a process, through WMI's
// Win32_Process (ParentProcessId).
using System;
using System.Diagnostics;
using System.Management;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    public static class ProcessExtensions
    {
        /// <summary>
        /// The process that started this one, or null when it has ended or is unknown.
        /// </summary>
        public static Process GetParentProcess(Process process)
        {
            using (var searcher = new ManagementObjectSearcher("SELECT ParentProcessId FROM Win32_Process WHERE ProcessId = " + process.Id))
            {
                foreach (ManagementObject mo in searcher.Get())
                {
                    try
                    {
                        return Process.GetProcessById(Convert.ToInt32(mo["ParentProcessId"]));
                    }
                    catch (ArgumentException)
                    {
                        return null;
                    }
                }
            }
            return null;
        }
    }
}
