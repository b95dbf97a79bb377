using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;

namespace IXVEVO.Smarttce.TransferInterface
{
    /// <summary>
    /// The local folders behind the transfers, under CloudClientBaseFolder: copies of the files that
    /// were sent, the backlog of files to send again, and the transfer logs. The backlog is one
    /// folder for every user; the owner type names the current uploads list and the log files.
    /// </summary>
    public class FolderManager
    {
        private static readonly ILog LOG = Logging.GetLogger(typeof(FolderManager));

        private const string UPLOADED_FOLDER = "Uploaded";
        private const string RETRY_LATER_FOLDER = "RetryLater";
        private const string LOGS_FOLDER = "Logs";

        public enum LogType
        {
            SUCCESS_TRANSFERS,
            FAILED_TRANSFERS
        }

        private readonly DirectoryInfo _uploadedFolder;
        private readonly DirectoryInfo _retryLaterFolder;
        private readonly DirectoryInfo _logsFolder;
        private readonly string _ownerName;

        public FolderManager(ITransferInterfaceProperties properties, Type owner)
        {
            _ownerName = owner.Name;
            _uploadedFolder = Directory.CreateDirectory(Path.Combine(properties.CloudClientBaseFolder, UPLOADED_FOLDER));
            _retryLaterFolder = Directory.CreateDirectory(Path.Combine(properties.CloudClientBaseFolder, RETRY_LATER_FOLDER));
            _logsFolder = Directory.CreateDirectory(Path.Combine(properties.CloudClientBaseFolder, LOGS_FOLDER));

            CurrentUploadsFile = new FileInfo(Path.Combine(properties.CloudClientBaseFolder, _ownerName + ".uploads"));
            if (!CurrentUploadsFile.Exists)
            {
                File.WriteAllText(CurrentUploadsFile.FullName, "");
                CurrentUploadsFile.Refresh();
            }
        }

        /// <summary>
        /// The container|name entries of the uploads in progress.
        /// </summary>
        public FileInfo CurrentUploadsFile { get; }

        /// <summary>
        /// The files waiting to be sent again, oldest first.
        /// </summary>
        public List<string> BacklogFiles
        {
            get
            {
                return _retryLaterFolder.GetFiles().OrderBy(f => f.LastWriteTimeUtc).ThenBy(f => f.Name)
                    .Select(f => f.FullName).ToList();
            }
        }

        public bool CopyToUploaded(string filePath, out FileInfo copiedTo, bool move)
        {
            return CopyTo(_uploadedFolder, filePath, out copiedTo, move);
        }

        public bool CopyToRetryLater(string filePath, bool move = false)
        {
            FileInfo copiedTo;
            return CopyToRetryLater(filePath, out copiedTo, move);
        }

        public bool CopyToRetryLater(string filePath, out FileInfo copiedTo, bool move = false)
        {
            return CopyTo(_retryLaterFolder, filePath, out copiedTo, move);
        }

        /// <summary>
        /// A file already in the target folder is moved or left there as it is; a name taken by
        /// another file gets the time appended.
        /// </summary>
        private bool CopyTo(DirectoryInfo folder, string filePath, out FileInfo copiedTo, bool move)
        {
            copiedTo = null;
            try
            {
                var source = new FileInfo(filePath);
                string target = Path.Combine(folder.FullName, source.Name);
                if (string.Equals(source.FullName, target, StringComparison.OrdinalIgnoreCase))
                {
                    copiedTo = source;
                    return true;
                }
                if (File.Exists(target))
                {
                    target = Path.Combine(folder.FullName, Path.GetFileNameWithoutExtension(source.Name) + "_" +
                        DateTime.UtcNow.ToString("yyyy-MM-dd-HH-mm-ss-fff") + source.Extension);
                }
                if (move)
                {
                    source.MoveTo(target);
                }
                else
                {
                    source.CopyTo(target);
                }
                copiedTo = new FileInfo(target);
                return true;
            }
            catch (Exception e)
            {
                LOG.Warn($"Unable to copy {filePath} to {folder.FullName}", e);
                return false;
            }
        }

        public void WriteToLog(LogType logType, string line)
        {
            string logFile = Path.Combine(_logsFolder.FullName, $"{_ownerName}_{logType.ToString().ToLowerInvariant()}.log");
            try
            {
                File.AppendAllText(logFile, line + Environment.NewLine);
            }
            catch (Exception e)
            {
                LOG.Warn($"Unable to write to {logFile}", e);
            }
        }
    }
}
