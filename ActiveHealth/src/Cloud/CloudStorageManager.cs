/*
 * Uploads files to a cloud storage client and keeps a local backlog of files that failed to
 * upload. Connect must run first: it checks authentication, then uses a custom storage client if
 * one is configured. Otherwise it reads the config file to pick a Kinesis stream or the default
 * Apollo container, and sets payload compression. UploadFile only proceeds once Connect has
 * succeeded. After each successful upload it tries to send the backlog, skipping any backlog file
 * whose stored hash no longer matches. AddToBacklog and a failed upload both record a file's hash
 * in HashStore so that the later check can pass.
 */
using System;
using System.Diagnostics;
using System.IO;

using log4net;

using IXVEVO.ActiveHealth.API.Configuration;
using IXVEVO.ActiveHealth.Commons.Utils;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Security;
using IXVEVO.Smarttce.TransferInterface;
using IXVEVO.Smarttce.TransferInterface.AuthorizationControl;
using IXVEVO.Smarttce.TransferInterface.CpsConfig;
using IXVEVO.Smarttce.TransferInterface.Amazon;
using IXVEVO.Smarttce.TransferInterface.ApolloDataPlatform;

namespace IXVEVO.ActiveHealth.Core.Cloud
{
	/// <summary>
	/// Manager for uploading JSON to cloud
	/// </summary>
	internal class CloudStorageManager
	{
		private static readonly ILog LOG = LogManager.GetLogger(typeof(CloudStorageManager));
		private const string DEFAULT_CONTAINER = "active-health";

		/// <summary>
		/// Folder manager that owns the retry/backlog folder used by AddToBacklog and ClearBacklog.
		/// </summary>
		private readonly FolderManager _manager = new FolderManager(new BaseCloudProperties(), typeof(CloudStorageManager));

		private StorageClient _cloudStorage;

		/// <summary>
		/// Set only at the end of a Connect that threw nothing; UploadFile refuses to work while
		/// this is false.
		/// </summary>
		private bool _connected = false;

		/// <summary>
		/// Target name passed to every upload: either the configured Kinesis stream name or
		/// DEFAULT_CONTAINER.
		/// </summary>
		private string _container;

		public void Connect()
		{
			// This check sits outside the try, so an unauthenticated caller gets the exception
			// rather than a log entry.
			if (!AuthorizationController.IsAuthenticated)
				throw new Exception("Unauthorized"); //At this point auth should have happened way before

			try
			{
				CloudProperties properties = new CloudProperties();
				_cloudStorage = ActiveHealthTransferConfiguration.BuildCustomStorageClient();
				// Config-driven setup happens only when no custom client was built.
				if (_cloudStorage == null)
				{
					CpsConfigFile configFile = new CpsConfigFile(properties);

					// If payload should be compressed
					bool? compression = configFile.ReadBoolProperty("CompressedPayload");

					// Evaluate how to publish content
					String destination = configFile.ReadStringProperty("CloudDestination");
					// The comparison uses ToUpper, so a value of "kinesis" or "Kinesis" also
					// selects Kinesis; any other value, or none, falls back to Apollo.
					if (!String.IsNullOrEmpty(destination) && destination.ToUpper() == "KINESIS")
					{
						_cloudStorage = new ConnectionBuilder().SetAmazonProperties(properties).Build(ConnectionPolicy.KINESIS);
						_container = configFile.ReadStringProperty("CloudDestinationTarget");
						if (String.IsNullOrEmpty(_container))
							throw new ArgumentException("CloudDestinationBucket wasn't set");
						LOG.Info("Target set to Kinesis DataStream");
					}
					else
					{
						_cloudStorage = new ConnectionBuilder().SetApolloProperties(properties).Build(ConnectionPolicy.APOLLO2);
						_container = DEFAULT_CONTAINER;
					}
					// A missing CompressedPayload setting reads as null and becomes false.
					_cloudStorage.CompressPayload = compression ?? false;
				}

				_connected = true;
			}
			catch (AuthorizationControlException)
			{
				// Authorization failures are rethrown to the caller, while every other failure is
				// only logged and leaves _connected false.
				throw;
			}
			catch (Exception ex)
			{
				LOG.Error("Couldn't connect to the cloud", ex);
			}
		}

		public bool UploadFile(FileInfo fileToUpload)
		{
			if (!_connected)
			{
				LOG.Warn("Not connected yet, call Connect() before");
				return false;
			}

			bool uploaded = false;

			if (_cloudStorage != null)
			{
				FileInfo retryFile;
				uploaded = _cloudStorage.UploadFile(_container, fileToUpload, out retryFile);
				if (uploaded)
				{
					LOG.Info("File uploaded");
					// The callback runs for each backlog file: it returns false, logs an error and
					// writes a Windows event for any file whose hash does not match, and returns
					// true otherwise.
					_cloudStorage.FlushFailedFiles(_container, delegate (string file)
					{
						if (HashStore.Instance.Validate(file) != HashStore.HashMatchingResult.MATCHES)
						{
							string message = $"-- SECURITY WARNING -- Backlog file {file} has been tampered with, won't be uploaded";
							LOG.Error(message);
							EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Warning, WindowsEventCodes.SecurityBacklogTamperedWith);
							return false;
						}
						return true;
					});
					LOG.Info("Backlog uploaded");
				}
				else
				{
					// TransferInterface copied file to retry folder (validate returned false)
					HashStore.Instance.UpdateHash(retryFile.FullName);
				}
			}
			return uploaded;
		}

		public void ClearBacklog()
		{
			LOG.Info("Clearing backlog...");
			// Deletes every file the folder manager lists as backlog; HashStore entries are left
			// as they are.
			foreach (string backlogFile in _manager.BacklogFiles)
			{
				LOG.DebugFormat("Deleting file {0} from the backlog", backlogFile);
				File.Delete(backlogFile);
			}
		}

		public void AddToBacklog(FileInfo fileToAdd)
		{
			FileInfo copiedFile;
			bool copied = _manager.CopyToRetryLater(fileToAdd.FullName, out copiedFile);
			if (copied)
			{
				// The hash of the copied file is recorded so that the tamper check in UploadFile's
				// flush accepts it later.
				HashStore.Instance.UpdateHash(copiedFile.FullName);
				LOG.InfoFormat("File '{0}' added to backlog", fileToAdd.Name);
			}
			else
			{
				string message = string.Format("Unable to add file '{0}' to backlog", fileToAdd.Name);
				LOG.Warn(message);
				// A failed copy is reported to the log and the Windows event log; no exception
				// reaches the caller.
				EventLogUtils.WriteEntryInEvents(message, EventLogEntryType.Warning, WindowsEventCodes.UnableToAddFileToBacklog);
			}
		}
	}
}
