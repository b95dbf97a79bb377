using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using IXVEVO.Smarttce.TransferInterface.CpsConfig;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement;
using IXVEVO.Smarttce.TransferInterface.DependencyManagement.Interfaces;


namespace IXVEVO.Smarttce.TransferInterface
{
    /*
     * This abstraction is used to handle the persistence client, such as Amazon or Apollo calls
     */
    public abstract class StorageClient : IDisposable
    {
        private static readonly ILog LOG = Logging.GetLogger(typeof(StorageClient));

        /// <summary>
        /// 512MB, used to define the maximum file size allowed to be copied
        /// </summary>
        protected const int MAX_SIZE = 536870912;

        /// <summary>
        ///     A constant string stating which folder we are supposed to use
        /// </summary>
        protected const string ONGOING_FOLDER = "ongoing";

        /// <summary>
        ///     Provides the renaming policy
        /// </summary>
        protected const string DATE_FORMAT_STRING = "{0:yyyy-MM-dd-HH-mm-ss-fff}";

        /// <summary>
        /// Provides the file manager instance to copy the file after sending
        /// </summary>
        protected FolderManager _folderManager;

        /// <summary>
        ///     This file stores the currently uploading items. Useful for cleanup purposes.
        /// </summary>
        protected FileInfo _currentUploadsListFile;


        /// <summary>
        /// Mutex used to prevent concurrent access on file writing
        /// </summary>
        protected Mutex _currentUploadsFileLock;

        /// <summary>
        /// Provides the hability to list the list all containers, i.e. BLOB account for Azure, and Bucket for S3
        /// </summary>
        /// <returns>List<String> with all the names of bucket or containers</returns>
        public abstract List<string> ListContainers();

        /// <summary>
        /// Provides the capability to list all the files in a given container or bucket
        /// </summary>
        /// <param name="container">Container to query into</param>
        /// <returns>List<string> with the names of each of te files in the bucket</returns>
        public abstract List<string> ListFiles(string container);

        /// <summary>
        /// Provides the capability to delete a selected file
        /// </summary>
        /// <param name="container">Container to query into</param>
        /// <param name="fileName">File name in the container to be deleted</param>
        /// <param name="wasOngoing">Provides the decision if the file queried was ongoing or just copied</param>
        /// <returns>True if the file was deleted sucessfully. False in any another scenario</returns>
        public abstract bool DeleteFile(string container, string fileName, bool wasOngoing = false);

        /// <summary>
        /// Provides the capability to rename a file in the container specified. The storage does not understand folders,
        /// decision is up to the client rename and create folders in the destinition bucket
        /// </summary>
        /// <param name="sourcePath">Path withing the storage where the file exists</param>
        /// <param name="destPath">Path withing the storage where the file exists</param>
        /// <returns>True if the file was renamed successfully. False indicates an error</returns>
        public abstract bool RenameFile(string sourcePath, string destPath);

        /// <summary>
        /// Provides the capability to directly check if a given file name exists in a given container
        /// </summary>
        /// <param name="container">Container or Bucket name to be checked</param>
        /// <param name="fileName">File name the check if it exists</param>
        /// <returns>True if the file exists in the given container. False in any other scenario</returns>
        public abstract bool FileExists(string container, string fileName);

        /// <summary>
        /// Provides the capability to upload a file to the backend storage
        /// </summary>
        /// <param name="container">Container to place the object in</param>
        /// <param name="destinationFileName">File name in the destination (tipically implmeneted as key in the metadata)</param>
        /// <param name="fileToUpload">File Information object pointing to the file to be sent into the cloud</param>
        /// <returns></returns>
        protected abstract bool InternalUploadFile(string container, string destinationFileName, FileInfo fileToUpload);

        /// <summary>
        /// Provides the hability to determine if the transport is willing to handle the connection
        /// </summary>
        /// <returns></returns>
        public abstract bool HasConnectivity();

        /// <summary>
        /// Gets the maximum file size allowed for a transfer
        /// </summary>
        public virtual int MaxSize
        {
            get { return MAX_SIZE; }
        }

        
        public FolderManager FolderManager
        {
            get { return _folderManager; }
        }

        /// <summary>
        ///     Gets or sets tye value of the Compress Payload flag
        /// </summary>
        public bool CompressPayload { get; set; }


        /// <summary>
        /// Provides the core hability to construct an instance the base storage client, i.e. the kind of storage used to transfer the data
        /// to the cloud. This is where the folders are placed to do the file copy to right follow up and logs
        /// </summary>
        /// <param name="properties">Implementation of the ITransferInterface Property instance used to initialize the file system
        /// and tracking each of the transfers.</param>
        protected StorageClient(ITransferInterfaceProperties properties)
        {
            _folderManager = new FolderManager(properties, GetType());

            _currentUploadsListFile = _folderManager.CurrentUploadsFile;
            _currentUploadsFileLock = new Mutex();
        }

        /// <summary>
        /// Provides the hability to upload a file to a backend implementation, i.e. Amazon or Apollo
        /// </summary>
        /// <param name="container">Container or Bucket to be uploaded to</param>
        /// <param name="fileToUpload">File information object associated to the file in the Local FS</param>
        /// <param name="fileDestination">Returns the path where the file was moved when successfully transmited</param>
        /// <param name="tries">Optional. # of times to retry the transfer. Defautls to 5</param>
        /// <param name="moveInsteadOfCopying">Defines if the file should be copied or moved (default is false, copy)</param>
        /// <returns>A boolean with the result of the transfer. False indicates error while transferring</returns>
        ///
        public bool UploadFile(string container, FileInfo fileToUpload, out FileInfo fileDestination, int tries = 5, bool moveInsteadOfCopying = false)
        {
            var destinationFileName =
                GetSafeUri(Path.GetFileName(fileToUpload.FullName));

            LOG.DebugFormat("Entering upload file. [{0}] -> [{1}]", destinationFileName, container);

            /* check if file already exists. If so, attempt to add a date to the name. */
            if (FileExists(container, destinationFileName))
            {
                destinationFileName =
                    Path.GetFileNameWithoutExtension(destinationFileName) + "_" +
                    string.Format(DATE_FORMAT_STRING, DateTime.UtcNow) +
                    fileToUpload.Extension;

                LOG.DebugFormat("Renaming file to {0}", destinationFileName);
            }

            //while attempting to upload the file and don't have success, decrease the number of tries.
            bool transferSuccess = false;
            while (!transferSuccess && tries > 0)
            {
                LOG.DebugFormat("Starting upload...  ({0} tries remaining)", tries);
                transferSuccess = InternalUploadFile(container, destinationFileName, fileToUpload);
                tries--;
            }

            if (transferSuccess)
            {
                LOG.Debug($"Copying file [{fileToUpload.FullName}] to uploaded files folder");
                _folderManager.CopyToUploaded(fileToUpload.FullName, out fileDestination, moveInsteadOfCopying);
                LOG.Debug($"Success! File [{fileToUpload.FullName}] copied to uploaded files folder");
            }
            else
            {
                fileDestination = AddToRetryLaterFolder(fileToUpload.FullName);
            }

            //write a quick log line to check which files were sent and when
            var logType = transferSuccess ? FolderManager.LogType.SUCCESS_TRANSFERS : FolderManager.LogType.FAILED_TRANSFERS;
            _folderManager.WriteToLog(logType, $"[{DateTime.UtcNow:yyyy-MM-dd H:mm:ss} UTC] {fileToUpload.FullName}");

            return transferSuccess;
        }

        public bool UploadFile(string container, FileInfo fileToUpload, int tries = 5 , bool moveInsteadOfCopying = false)
        {
            FileInfo outFile; //ignored, just for impl
            return this.UploadFile(container, fileToUpload, out outFile, tries, moveInsteadOfCopying);
        }

        public bool UploadMultipleFiles(string container, List<string> listToUpload, int tries = 5, bool moveInsteadOfCopying = false)
        {
            var clientType = ConnectionBuilder.GetConnectionType(this);
            var allContainers = ListContainers();

            if (!allContainers.Contains(container))
            {
                LOG.ErrorFormat("Container [{0}] doesn't exist on [{1}]", container, clientType);
                return false;
            }
            
            //go over each file in the collection, and send it to the cloud, if success, mark the file as ok.
            //the case for a failed one should store the file where the files belongs
            var failIndicator = false;

            foreach (var fileName in listToUpload)
            {
                if (IsInvalidFile(fileName))
                {
                    //the file is doesn't exist or something wrong with the name get the next file
                    continue;
                }

                if (failIndicator)
                {
                    LOG.WarnFormat("Collecting file [{0}] to resend later", fileName);
                    this.FolderManager.CopyToRetryLater(fileName, false);
                    continue;
                }

                LOG.Info("Attempting to send [" + fileName + "]");

                    //go over our algorithm, this is the step to send data to the cloud
                    if (SendFile(fileName, container))
                    {
                        LOG.Info("[" + fileName + "] successfully sent.");
                       
                    }
                    else
                    {
                        //if we were not lucky, set the indicator so we start copying files to the Later folder
                        failIndicator = true;

                        //copy the retryLater only
                        LOG.Error("FAILED sending [" + fileName + "]");
                        this.FolderManager.CopyToRetryLater(fileName, false);

                        LOG.WarnFormat("Collected file [{0}] to resend later", fileName);
                        LOG.WarnFormat("WARNING: All remaining files will be handled for later retransmission");
                    }
            }
            return !failIndicator;
        }


        /// <summary>
        /// Provides the hability to send a single file to the backend storage implementation if the file is valid
        /// </summary>
        /// <param name="fileName">Local absolute file path to be sent</param>
        /// <param name="targetContainer">Container/storage to be sent to (i.e. SMARTTCE-GATEWAY)</param>
        /// <returns>A boolean with the result of the transfer. False indicates error while transferring</returns>
        private bool SendFile(string fileName, string targetContainer)
        {
            try
            {
                //Last chance to get the file
                fileName = Path.GetFullPath(fileName);
            }
            catch (Exception ex)
            {
                LOG.Error("Exception when resolving remote file name for [" + fileName + "]", ex);
                return false;
            }

            return UploadFile(targetContainer, new FileInfo(fileName), 5, false); //don't need the name, it is Not found in other caller methods
        }

        /// <summary>
        /// Based on the given file full path, check for a valid absolute path, and if the file is present in the
        /// file system. 
        /// </summary>
        /// <param name="filePath">File path to check in the file system.</param>
        /// <returns>True if the path is invalid or the file doesn't exist</returns>
        private bool IsInvalidFile(string filePath)
        {
            try
            {
                filePath = Path.GetFullPath(filePath);
            }
            catch (Exception)
            {
                LOG.WarnFormat("File name is invalid: [{0}]", filePath);
                return true;
            }

            if (!File.Exists(filePath))
            {
                LOG.WarnFormat("File [{0}] doesn't exist", filePath);
                return true;
            }

            return false;
        }

        /// <summary>
        ///     Returns a URI compliant string from the text by removing unsupported chars
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        protected string GetSafeUri(string text)
        {
            var normalized = text.Normalize(NormalizationForm.FormD);

            var sb = new StringBuilder();

            foreach (var c in normalized)
            {
                var cat = CharUnicodeInfo.GetUnicodeCategory(c);
                if (cat == UnicodeCategory.SpaceSeparator)
                {
                    sb.Append("_");
                }
                else if (cat != UnicodeCategory.NonSpacingMark)
                {
                    sb.Append(c);
                }
            }
            const string PATTERN = @"[^a-zA-Z0-9\._]";
            normalized = sb.ToString().Normalize(NormalizationForm.FormC);
            return Regex.Replace(normalized, PATTERN, "");
        }

        protected HttpWebResponse GetResponseFromRequest(HttpWebRequest request)
        {
            try
            {
                return (HttpWebResponse) request.GetResponse();
            }
            catch (WebException we)
            {
                throw new Exception(
                    string.Format("Error while executing a request. Server returned '{0}' with message: {1}",
                        we.Status, we.Response == null ? "" : ReadContentFromResponse((HttpWebResponse)we.Response)), we);
            }
        }

        protected string ReadContentFromResponse(HttpWebResponse response)
        {
            if (response.GetResponseStream() == null)
            {
                response.Close();
                return "";
            }
            var stream = new StreamReader(response.GetResponseStream());
            var content = stream.ReadToEnd();
            response.Close();
            return content;
        }

        protected void AddToCurrentUploads(string container, string remoteFileName)
        {
            var listEntry = container + '|' + remoteFileName;
            try
            {
                _currentUploadsFileLock.WaitOne();
                var reader = _currentUploadsListFile.OpenText();
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    if (line == listEntry)
                    {
                        //the entry is already here, skip writing it down
                        reader.Close();
                        return;
                    }
                }
                reader.Close();

                using (var sw = new StreamWriter(_currentUploadsListFile.FullName, true))
                {
                    sw.WriteLine(listEntry);
                }
            }
            catch (Exception e)
            {
                LOG.WarnFormat("Couldn't add {0} to the current uploads file:\n{1}", listEntry, e.ToString());
            }
            finally
            {
                _currentUploadsFileLock.ReleaseMutex();
            }
        }

        protected void RemoveFromCurrentUploads(string container, string remoteFileName)
        {
            var listEntry = container + '|' + remoteFileName;
            try
            {
                _currentUploadsFileLock.WaitOne();
                var contentList = new List<string>();
                using (var sr = new StreamReader(_currentUploadsListFile.FullName))
                {
                    string line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line != listEntry)
                        {
                            //if the line is not the one we are searching for, add it to the new list
                            contentList.Add(line);
                        }
                    }
                }

                /* around this part of the code, we found a weird and not reproducible bug: file not being removed,
                 * so the GW crashed trying to find a file in the BACK_LOG that didn't exists
                 * after considerable effort to found any other way to cause this error, we surrender and decided to 
                 * clean up the file before Writting it
                 */
                using (var sw = new StreamWriter(_currentUploadsListFile.FullName))
                {
                    foreach (var content in contentList)
                    {
                        sw.WriteLine(content);
                    }
                }
            }
            catch (Exception e)
            {
                LOG.WarnFormat("Couldn't remove {0} from the current uploads file:\n{1}", listEntry, e.ToString());
            }
            finally
            {
                _currentUploadsFileLock.ReleaseMutex();
            }
        }

        protected void DoCleanup()
        {
            var ongoingList = File.ReadAllLines(_currentUploadsListFile.FullName).ToList();
            foreach (var entry in ongoingList)
            {
                var parts = entry.Split('|');
                DeleteFile(parts[0], parts[1], true);
                RemoveFromCurrentUploads(parts[0], parts[1]);
            }

        }

        public FileInfo AddToRetryLaterFolder(string filePath)
        {
            FileInfo copiedTo;
            _folderManager.CopyToRetryLater(filePath, out copiedTo, false);
            return copiedTo;
        }

        public bool FlushFailedFiles(string container, Func<string, bool> filterFunction = null)
        {
            //get all the backlog files
            var filesBacklog = _folderManager.BacklogFiles;

            foreach (var file in filesBacklog.Where(file => File.Exists(file)))
            {
                if (filterFunction != null && !filterFunction.Invoke(file))
                {
                    LOG.DebugFormat("File {0} filtered, deleting", file);
                    File.Delete(file);
                    continue;
                }
                if (UploadFile(container, new FileInfo(file), 1, true))
                {
                    continue;
                }
                return false;
            }
            return true;
        }

        public void MoveMultipleFilesToBacklog(List<string> fileList)
        {
            foreach (var fileName in fileList)
            {
                if (IsInvalidFile(fileName))
                {
                    continue;
                }

                AddToRetryLaterFolder(fileName);
            }
        }

        #region IDisposable implementation

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            _currentUploadsFileLock?.Close();
            _currentUploadsFileLock = null;
        }
        #endregion
    }
}
