using System;
using Microsoft.Win32;
using System.IO;

namespace IXVEVO.SupportFramework.Common.Utilities
{
	/// <summary>
	/// Class to handle registering and unregistering of custom protocols in the Windows Registry
	/// </summary>
	public class CustomProtocol
	{
		/// <summary>
		/// internal variable to track registry updates
		/// </summary>
		private static string debugLog;

		/// <summary>
		/// Method to write the string passed
		/// </summary>
		/// <param name="msg">message to write</param>
		private static void LogInternal(string msg)
		{
			if(debugLog == null)
			{
				debugLog = "---CustomProtocol logging begin---\r\n";
			}
			debugLog = debugLog + DateTime.Now.ToString() + ": \t" + msg + "\r\n";
		}

		/// <summary>
		/// Gets the logging information
		/// </summary>
		public static string DebugLog
		{
			get
			{
				string log = debugLog + DateTime.Now.ToString() + ": ---CustomProtocol logging end---";
				debugLog = null;
				return log;
			}
		}

		/// <summary>
		/// Helper method from disableOpenWarning
		/// </summary>
		/// <param name="regPath">registry key to be updated</param>
		private static void disableOpenWarning(string regPath)
		{
			try
			{
				RegistryKey regKey = Registry.LocalMachine.OpenSubKey(regPath, true);
				if(regKey == null)
				{
					regKey = Registry.LocalMachine.CreateSubKey(regPath);
				}
				regKey.SetValue("WarnOnOpen", 0, RegistryValueKind.DWord);
			}
			catch (Exception ex)
			{
				LogInternal(string.Format("exception in method disableOpenWarning: {0}", ex.Message));
			}
		}

		/// <summary>
		/// Helper method from AddOrRemoveSecurityWarningKey
		/// </summary>
		/// <param name="regPath">registry key to be updated</param>
		/// <param name="exePath">path to the protocol executable</param>
		/// <param name="addKey">boolean value indicating whether key should be added or removed</param>
		private static void AddOrRemoveSecurityWarningKey(string regPath, string exePath, bool addKey)
		{
			try
			{	
				//get the executable file name and folder
				string filename = exePath.Substring(exePath.LastIndexOf(@"\") + 1);
				string folderpath = exePath.Substring(0, exePath.LastIndexOf(@"\"));

				using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(regPath, true))
				{
                    String hpqElevationGUID = null;
                    RegistryKey hpqElevationPolicyKey = null;
                    bool keyExists = false;

					//Look for existing key, we need to check one by one as it could create duplicates entries otherwise if key already exist which may result in issues
                    foreach (String subkeyName in regKey.GetSubKeyNames())  
                    {
                        hpqElevationGUID = subkeyName;
                        hpqElevationPolicyKey = Registry.LocalMachine.OpenSubKey(regPath + @"\" + hpqElevationGUID);
                        if (hpqElevationPolicyKey != null && hpqElevationPolicyKey.GetValue("AppName", string.Empty).ToString() == filename)
                        {
                            LogInternal("Elevation key exists at " + regPath + @"\" + hpqElevationGUID);
                            keyExists = true;
                            break;
                        }
                    }

					if (keyExists)
					{
						if (addKey)
						{
							hpqElevationPolicyKey = Registry.LocalMachine.OpenSubKey(regPath + @"\" + hpqElevationGUID, true);
						}
					}
					else
					{
						if (hpqElevationPolicyKey != null)
						{
							hpqElevationPolicyKey.Close();
							hpqElevationPolicyKey = null;
						}

						//key did not exist, so check if it needs to be added and create the new key
						if (addKey)
						{
							LogInternal("Elevation key didnt exist, so creating new one");
							hpqElevationGUID = "{" + Guid.NewGuid().ToString() + "}";
							hpqElevationPolicyKey = Registry.LocalMachine.CreateSubKey(regPath + @"\" + hpqElevationGUID);
						}
					}

					if (hpqElevationPolicyKey != null)
					{
						if (addKey)
						{
							LogInternal("Setting app settings at " + regPath + @"\" + hpqElevationGUID);
							hpqElevationPolicyKey.SetValue("AppName", filename);
							hpqElevationPolicyKey.SetValue("AppPath", folderpath);
							hpqElevationPolicyKey.SetValue("Policy", 3, RegistryValueKind.DWord);
							hpqElevationPolicyKey.Close();
						}
						else
						{
							LogInternal("Deleting elevation key from " + regPath + @"\" + hpqElevationGUID);
							hpqElevationPolicyKey.Close();
							regKey.DeleteSubKeyTree(hpqElevationGUID);
						}
					}	
				}	
			}
			catch (Exception ex)
			{
				LogInternal(string.Format("exception in method AddOrRemoveSecurityWarningKey: {0}", ex.Message));
			}
		}

		/// <summary>
		/// Method to register a custom protocol
		/// </summary>
		/// <param name="UrlProtocol">name of the custom protocol</param>
		/// <param name="exePath">path to the executable which will handle the custom protocol</param>
		/// <returns>true if the protocol is registed, false otherwise</returns>
		public static bool RegisterUrlProtocol(string UrlProtocol, string exePath)
		{
		  try
			{
				//Create a new key or open existing
				RegistryKey rkProtocol = Registry.ClassesRoot.OpenSubKey(UrlProtocol, true);

				if (rkProtocol == null)
				{
					rkProtocol = Registry.ClassesRoot.CreateSubKey(UrlProtocol);
				}

				//set protocol description
				rkProtocol.SetValue("", "URL: " + UrlProtocol + " Protocol");

				//required!
				rkProtocol.SetValue("URL Protocol", "");

				//create subkey .....\<protocol>\shell\open\command
				rkProtocol = rkProtocol.CreateSubKey(@"shell\open\command");
				rkProtocol.SetValue("", "\"" + exePath + "\" %1");
				if (rkProtocol != null)
				{
					rkProtocol.Close();
				}

				//...\ProtocolExecute\<protocol>\WarnOnOpen=0
				disableOpenWarning(@"Software\Microsoft\Internet Explorer\ProtocolExecute\" + UrlProtocol);

				if (Is64Bit())
				{
					disableOpenWarning(@"Software\Wow6432Node\Microsoft\Internet Explorer\ProtocolExecute\" + UrlProtocol);
				}

				// Surpress the security popup "xxx.exe has failed to start"
				AddOrRemoveSecurityWarningKey(@"Software\Microsoft\Internet Explorer\Low Rights\ElevationPolicy", exePath, true);

				if (Is64Bit())
				{
					AddOrRemoveSecurityWarningKey(@"Software\Wow6432Node\Microsoft\Internet Explorer\Low Rights\ElevationPolicy", exePath, true);
				}

                return true;
			}
			catch (Exception ex)
			{
				LogInternal("RegisterUrlProtocol error: " + ex.Message);
			}
		  return false;
		}

		/// <summary>
		/// Method to unregister custom protocol
		/// </summary>
		/// <param name="UrlProtocol">name of custom protocol to be unregistered</param>
		/// <param name="exePath">path to executeable which will be unregistered</param>
		public static void UnregisterUrlProtocol(string UrlProtocol, string exePath)
		{
            try
            {
                Registry.ClassesRoot.DeleteSubKeyTree(UrlProtocol, false);

				Registry.LocalMachine.DeleteSubKeyTree(@"Software\Microsoft\Internet Explorer\ProtocolExecute\" + UrlProtocol, false);

				if (Is64Bit())
				{
					Registry.LocalMachine.DeleteSubKeyTree(@"Software\Wow6432Node\Microsoft\Internet Explorer\ProtocolExecute\" + UrlProtocol, false);
				}

				AddOrRemoveSecurityWarningKey(@"Software\Microsoft\Internet Explorer\Low Rights\ElevationPolicy", exePath, false);

				if (Is64Bit())
				{
					AddOrRemoveSecurityWarningKey(@"Software\Wow6432Node\Microsoft\Internet Explorer\Low Rights\ElevationPolicy", exePath, false);
				}
            }
			catch (Exception ex)
			{
				LogInternal("UnregisterUrlProtocol error: " + ex.Message);
			}
		}

		/// <summary>
		/// Method to determine whether the PC is 64 bit or not
		/// </summary>
		/// <returns>true if the underlying operating system is 64 bit, false otherwise</returns>
		public static bool Is64Bit()
		{
			return File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + @"windows\syswow64\notepad.exe");
		}
	}
}
