/*
 * Builds the folder and file paths used for health-check data, solutions and the action log by
 * joining fixed segments onto base paths. Those base paths come from SupportAssistantCommon or
 * from the machine-wide application data folder. The health-check and log paths are derived from
 * HealthCheckPath and CommonLogPath.
 */
using System;
using IXVEVO.SupportFramework.Common.AppProperties;
namespace InstallDORDALIO.ActionLogConversion
{
    class ActionLogCommon
    {
        /// <summary>
        /// Nothing is cached: each property rebuilds its string on every read.
        /// </summary>
        public static string ActiveCheckPath
        {
            get
            {
                // The result ends with a backslash, so a file name can be appended directly.
                return ActionLogCommon.HealthCheckPath + "ActiveCheck\\";
            }
        }
        public static string HealthCheckGuidPath
        {
            get
            {
                return ActionLogCommon.HealthCheckPath + "guid\\";
            }
        }
        public static string HealthCheckPath
        {
            get
            {
                return SupportAssistantCommon.progFilesPath + "\\MellaDor\\IXVEVO Health Check\\";
            }
        }
        public static string SolutionsDirectory
        {
            get
            {
                return SupportAssistantCommon.MainAppPath + "Solutions\\";
            }
        }
        public static string ActionLogsPath
        {
            get
            {
                return ActionLogCommon.CommonLogPath + "\\Devices\\ActionLog.xml";
            }
        }
        public static string CommonLogPath
        {
            get
            {
                // CommonApplicationData is the machine-wide folder shared by all users, not a
                // per-user profile folder.
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) +
                    "\\MellaDor\\IXVEVO Support Framework\\";
            }
        }
    }
}
