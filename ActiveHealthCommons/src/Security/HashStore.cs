/*
 * Keeps hashes of files, keyed by path, and reports whether each file's current contents still
 * match the hash recorded for it. The single instance loads its encrypted store from the common
 * data folder on first use. UpdateHash and RefreshHashes change entries in memory only, and Save
 * drops entries for files that no longer exist before writing the store back encrypted. Loading,
 * saving and updating run only when the process's executable passes the signature check. The
 * refresh and listing calls also need a password whose derived value equals the stored constant.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using IXVEVO.ActiveHealth.Commons.Objects;
using IXVEVO.ActiveHealth.Commons.Properties;
using IXVEVO.ActiveHealth.Commons.Utils;
using IXVEVO.Smarttce.TransferInterface.Utils;
using log4net;


namespace IXVEVO.ActiveHealth.Commons.Security
{
	public sealed class HashStore
	{
		private static readonly ILog LOG = LogManager.GetLogger(typeof(HashStore));
		/// <summary>
		/// Separates one path;hash entry from the next in the decrypted text.
		/// </summary>
		private const char LINE_SPLITTER = '|';
		/// <summary>
		/// Separates a path from its hash inside one entry.
		/// </summary>
		private const char ITEM_SPLITTER = ';';
		private const string SIGNING_CERTIFICATE_SUBJECT = "CN=Example Company, OU=Example Security, O=Example Company, STREET=1 Example Street, L=Exampletown, S=CA, PostalCode=00000, C=US";

		// SECURITY WARNING
		// This is the hashed value for the password needed to refresh the file hashes
		// We do not store the password in the code
		// If you have to refresh the hashes it means that the code has changed, so you'll need
		// to provide a new password and a new hashed value for it
		// Callers could still tamper the hashfile ssfh.bin, but they wouldn't be able to refresh it
		private const string REFRESH_HASH_PASSWORD = "REFRESH_PASSWORD_HASH_PLACEHOLDER";


		/// <summary>
		/// Stays empty in a process that fails the signed-process check, so Validate answers
		/// MISSING for every path there.
		/// </summary>
		private Dictionary<string, string> _fileHashes = new Dictionary<string, string>();
		private readonly string _hashFilePath = Path.Combine(ActiveHealthConstants.CommonDataFolderPath, "ssfh.bin");

		public enum HashMatchingResult
		{
			MATCHES,
			DOESNT_MATCH,
			MISSING
		}

		/// <summary>
		/// Lazy builds the store, and so loads the file, on the first read of Instance, and by
		/// default only one thread runs the factory.
		/// </summary>
		private static readonly Lazy<HashStore> _lazy = new Lazy<HashStore>(() => new HashStore());

		public static HashStore Instance
		{
			get
			{
				return _lazy.Value;
			}
		}

		/// <summary>
		/// Set when the store file exists but cannot be decrypted or parsed. Nothing shown here
		/// clears it, so every later Validate answers DOESNT_MATCH even after a successful reload.
		/// </summary>
		private bool _evilIsAfoot;

		/// <summary>
		/// Loading is skipped for an executable that fails the signature check, so the dictionary
		/// stays empty.
		/// </summary>
		private HashStore()
		{
			if (!ValidateCallingAssembly())
			{
				return;
			}

			LoadHashesFromFile();
		}

		/// <summary>
		/// A missing store file gives an empty dictionary without setting _evilIsAfoot. Only a file
		/// that exists but fails to read, decrypt or decode sets the flag.
		/// </summary>
		internal void LoadHashesFromFile()
		{
			LOG.DebugFormat("Loading super secret file hashes...");

			if (File.Exists(_hashFilePath))
			{
				try
				{
					byte[] hashedBytes = File.ReadAllBytes(_hashFilePath);
					byte[] encryptedBytes = CryptoUtils.DecryptBytes(hashedBytes);
					// A null decryption result is turned into an exception so it takes the same
					// failure path as a read error.
					if (encryptedBytes == null)
					{
						throw new Exception("Unable to decrypt bytes");
					}
					string decoded = System.Text.Encoding.Unicode.GetString(encryptedBytes);
					_fileHashes = new Dictionary<string, string>();
					if (decoded != null)
					{
						var fileHashes = decoded.Split(LINE_SPLITTER);
						foreach (string fileHash in fileHashes)
						{
							var fileHashDetail = fileHash.Split(ITEM_SPLITTER);
							// A segment is kept only when it splits into exactly two fields, so an
							// empty text or a path containing ';' yields no entry. A repeated path
							// keeps its last hash.
							if (fileHashDetail.Length == 2)
							{
								_fileHashes[fileHashDetail[0]] = fileHashDetail[1];
							}
						}
					}

					LOG.DebugFormat("Super secret file hashes loaded successfully");

				}
				catch (Exception ex)
				{
					_evilIsAfoot = true;
					var message = "-- SECURITY WARNING -- Unable to deserialize super secret file hashes. Will assume evil is afoot - all Validate() calls will return DOESNT_MATCH";
					LOG.Error(message, ex);

					EventLogUtils.WriteEntryInEvents(message + "\n" + ex.StackTrace, EventLogEntryType.Error, WindowsEventCodes.HashStoreDeserialization);
					_fileHashes = new Dictionary<string, string>();
				}
			}
			else
			{
				LOG.DebugFormat("No super secret file hashes to load");
				_fileHashes = new Dictionary<string, string>();
			}
		}

		/// <summary>
		/// Checks the process's entry assembly, meaning the executable, not the assembly that
		/// called this method.
		/// </summary>
		private bool ValidateCallingAssembly()
		{
			var callingAssemblyFile = new FileInfo(Assembly.GetEntryAssembly().Location);
			var isValid = SecurityUtils.VerifyFileSignature(callingAssemblyFile, SIGNING_CERTIFICATE_SUBJECT);
			if (!isValid)
			{
				LOG.WarnFormat("Calling process {0} isn't signed by IXVEVO, skipping", callingAssemblyFile.FullName);
			}

			return isValid;
		}

		/// <summary>
		/// Stale paths are gathered first and removed afterwards, because removing keys while
		/// enumerating Keys would throw. Failures are logged, not rethrown.
		/// </summary>
		internal void Save()
		{
			if (!ValidateCallingAssembly())
			{
				return;
			}

			LOG.DebugFormat("Saving super secret file hashes...");

			try
			{
				lock (_fileHashes)
				{
					var fileThatNoLongerExist = new List<string>();
					foreach (var file in _fileHashes.Keys)
					{
						if (!File.Exists(file))
						{
							fileThatNoLongerExist.Add(file);
						}
					}

					fileThatNoLongerExist.ForEach(file =>
						{
							LOG.DebugFormat("Removing file {0} from the Hash Store because it doesn't exist anymore", file);
							_fileHashes.Remove(file);
						});


					// For entries C:\a.dll→H1 and C:\b.dll→H2 this builds
					// "C:\a.dll;H1|C:\b.dll;H2", the format LoadHashesFromFile splits back apart.
					string encoded = "";
					foreach (KeyValuePair<string, string> kvp in _fileHashes)
					{
						encoded += (encoded == "" ? "" : Convert.ToString(LINE_SPLITTER)) + kvp.Key + ITEM_SPLITTER + kvp.Value;
					}
					var bytes = System.Text.Encoding.Unicode.GetBytes(encoded);
					byte[] encrypted = CryptoUtils.EncryptBytes(bytes);

					File.WriteAllBytes(_hashFilePath, encrypted);

					LOG.DebugFormat("Saved successfully");
				}
			}
			catch (Exception ex)
			{
				LOG.Error("-- SECURITY WARNING -- Unable to serialize super secret file hashes", ex);
				EventLogUtils.WriteEntryInEvents("-- SECURITY WARNING -- Unable to serialize super secret file hashes\n" + ex.Message + "\\n" + ex.StackTrace, EventLogEntryType.Error, WindowsEventCodes.HashStoreSerialization);
			}
		}

		/// <summary>
		/// A missing file hashes as empty content, so a recorded file that was deleted normally
		/// validates as DOESNT_MATCH, not MISSING.
		/// </summary>
		private byte[] GetBytesForFile(string filePath)
		{
			if (!File.Exists(filePath))
			{
				return new byte[0];
			}

			return File.ReadAllBytes(filePath);
		}

		/// <summary>
		/// Returns MISSING only for a path with no entry. A recorded path is rehashed from disk on
		/// every call and compared with the stored string.
		/// </summary>
		public HashMatchingResult Validate(string filePath)
		{
			if (_evilIsAfoot)
			{
				LOG.Debug("Evil is afoot...");
				return HashMatchingResult.DOESNT_MATCH;
			}

			LOG.DebugFormat("Validating {0}...", filePath);

			lock (_fileHashes)
			{
				string currentHashFilePath;
				if (_fileHashes.TryGetValue(filePath, out currentHashFilePath))
				{
					string hashResult = CryptoUtils.HashWithSha512(GetBytesForFile(filePath));
					return hashResult == currentHashFilePath ? HashMatchingResult.MATCHES : HashMatchingResult.DOESNT_MATCH;
				}
			}

			return HashMatchingResult.MISSING;
		}


		/// <summary>
		/// Uses PBKDF2 through Rfc2898DeriveBytes with 32768 iterations and 2048 output bytes,
		/// which Base64 turns into 2732 characters to compare with the constant.
		/// </summary>
		private string HashPassword(string password, byte[] salt)
		{
			using (var crypto = new System.Security.Cryptography.Rfc2898DeriveBytes(password, salt, 32 * 1024))
			{
				return Convert.ToBase64String(crypto.GetBytes(2048));
			}
		}

		/// <summary>
		/// Rehashes every path already in the store, but adds no new ones. The results stay in
		/// memory until Save is called.
		/// </summary>
		internal void RefreshHashes(string password, byte[] salt)
		{
			if (!ValidateCallingAssembly())
			{
				throw new Exception("Process is not signed by IXVEVO, access to method denied");
			}
			if (HashPassword(password, salt) != REFRESH_HASH_PASSWORD)
			{
				throw new Exception("Incorrect password, access to method denied");
			}

			// Create a new list to avoid the infamous 'Collection was modified; enumeration operation may not execute' error
			// in case consecutive calls to RefreshHashes are made
			List<string> fileHashes = new List<string>();
			lock (_fileHashes)
			{
				foreach (var keyValuePair in _fileHashes)
				{
					fileHashes.Add(keyValuePair.Key);
				}
			}

			// UpdateHash writes into the dictionary, so it runs over the copied key list rather
			// than the live collection.
			fileHashes.ForEach(key =>
			{
				UpdateHash(key);
			});
		}

		/// <summary>
		/// Writes only the stored paths to the console, not their hashes.
		/// </summary>
		internal void PrintContents(string password, byte[] salt)
		{
			if (!ValidateCallingAssembly())
			{
				throw new Exception("Process is not signed by IXVEVO, access to method denied");
			}
			if (HashPassword(password, salt) != REFRESH_HASH_PASSWORD)
			{
				throw new Exception("Incorrect password, access to method denied");
			}

			lock (_fileHashes)
			{
				foreach (var key in _fileHashes.Keys)
				{
					Console.WriteLine(key);
				}
			}
		}

		/// <summary>
		/// Returns silently for an executable that fails the signature check. A path that does not
		/// exist is recorded with the hash of empty content, and Save later drops it.
		/// </summary>
		public void UpdateHash(string filePath)
		{
			if (!ValidateCallingAssembly())
			{
				return;
			}

			LOG.DebugFormat("Updating hash for {0}...", filePath);

			string hashResult = CryptoUtils.HashWithSha512(GetBytesForFile(filePath));
			lock (_fileHashes)
			{
				_fileHashes[filePath] = hashResult;
			}
		}
	}
}
