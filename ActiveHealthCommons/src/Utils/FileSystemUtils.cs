using System.IO;
using System.Linq;

namespace IXVEVO.ActiveHealth.Commons.Utils
{
    public static class FileSystemUtils
    {
        /// <summary>
        /// The bytes of every file below the folder; a folder that doesn't exist holds none.
        /// </summary>
        public static long FolderSize(DirectoryInfo folder)
        {
            folder.Refresh();
            if (!folder.Exists)
            {
                return 0;
            }
            return folder.GetFiles("*", SearchOption.AllDirectories).Sum(file => file.Length);
        }
    }
}
