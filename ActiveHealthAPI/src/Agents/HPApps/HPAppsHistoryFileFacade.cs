/*
 * Gives the HPApps agent a HistoryFile under the identifier HPApps, with no backing file and no
 * item type.
 */
using IXVEVO.ActiveHealth.API.History;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;

namespace IXVEVO.ActiveHealth.API.Agents.HPApps
{
    class HPAppsHistoryFileFacade : HistoryFile
    {
        public HPAppsHistoryFileFacade(int maxFileSize)
            : base(null, null, "HPApps", maxFileSize)
        {
        }
        private static List<FileInfo> _appsFiles = new List<FileInfo>();
    }
}
