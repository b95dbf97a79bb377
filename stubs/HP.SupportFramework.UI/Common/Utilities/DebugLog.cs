using System;
using System.IO;
using System.Security.Principal;
using Microsoft.Win32;
using System.Security.AccessControl;
using System.Collections.ObjectModel;
using System.Threading;
using System.Windows;
using System.Diagnostics;

namespace IXVEVO.SupportFramework.Common.Utilities
{
    public class DebugLog
    {
        private static readonly string version = "2.0";

        public static bool m_IsDebug = false;
        private static RegistryKey m_DebugFlagRegkey;
        static volatile bool m_FlushEntered = false;
        private static string m_LogFolder = string.Empty; 
        private static string m_logFileFullName;
        private static ObservableCollection<string> m_Messages;
        private static int m_IndentCount = 0;
        private static string m_IndentStr = string.Empty;
        private static object MessageLock = new object();
        private static object FlushEnterLock = new object();
        private static string m_DebugFlagRegKeyPath = string.Empty;

        /// <summary>
        /// get or set debug flag registry key path , the default is HKLM\Software\MellaDor\DORDALIOTest\debug
        /// </summary>
        public static string DebugFlagRegKeyPath
        {
            get { return m_DebugFlagRegKeyPath; }
            set { m_DebugFlagRegKeyPath = value; }
        }

        public static string LogFolder
        {
            get { return m_LogFolder; }
            set { m_LogFolder = value; }
        }

        public static string LogFile
        {
            get { return m_logFileFullName; }
        }

        public static bool IsDebug
        {
            get { return m_IsDebug; }
            set {
                m_IsDebug = value;
                if (m_DebugFlagRegkey != null)
                {
                    try
                    {
                        m_DebugFlagRegkey.SetValue("debug", m_IsDebug.ToString());
                        m_DebugFlagRegkey.Flush();
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        private static bool FlushEntered
        {
            get
            {
                lock (FlushEnterLock)
                {
                    return m_FlushEntered;
                }
            }
            set
            {
                lock (FlushEnterLock)
                {
                    m_FlushEntered = value;
                }
            }
        }

        public static void Init(string logFileName, bool clearLog = false)
        {
            Init(string.Empty, string.Empty, logFileName, clearLog);
        }

        public static void Init(string debugFlagRegKeyPath, string logFolder, string logFileName, bool clearLog = false)
        {
            if (!string.IsNullOrEmpty(debugFlagRegKeyPath))
            {
                m_DebugFlagRegKeyPath = debugFlagRegKeyPath;
            }
            else if (m_DebugFlagRegKeyPath == string.Empty)
            {
                if (File.Exists(Path.GetPathRoot(Environment.SystemDirectory) + @"windows\syswow64\notepad.exe"))
                {
                    m_DebugFlagRegKeyPath = @"Software\Wow6432Node\MellaDor\DORDALIOTest";
                }
                else
                {
                    m_DebugFlagRegKeyPath = @"Software\MellaDor\DORDALIOTest";
                }
            }
            debugFlagRegKeyPath = m_DebugFlagRegKeyPath;
            if (!string.IsNullOrEmpty(logFolder))
            {
                m_LogFolder = logFolder;
            }
            else if (m_LogFolder == string.Empty)
            {
                m_LogFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\MellaDor\IXVEVO Support Framework\Debug";
            }
            logFolder = m_LogFolder;
            try
            {
                m_DebugFlagRegkey = Registry.LocalMachine.OpenSubKey(debugFlagRegKeyPath, true);
            }
            catch (Exception)
            {
                //ignore 
                try
                {
                    m_DebugFlagRegkey = Registry.LocalMachine.OpenSubKey(debugFlagRegKeyPath); //try to open in Read mode
                }
                catch (Exception)
                {
                }
            }

            if (m_DebugFlagRegkey != null)
            {
                m_IsDebug = System.Convert.ToBoolean(m_DebugFlagRegkey.GetValue("debug", "False"));
            }
            
            m_logFileFullName = logFolder + @"\" + logFileName + ".log";

            if (m_IsDebug)
            {
                try
                {
                    if (!Directory.Exists(logFolder))
                    {
                        Directory.CreateDirectory(logFolder);
                        AddFileSecurity(logFolder);
                    }
                }
                catch (Exception)
                {
                    return;
                }

                try
                {
                    AddFileSecurity(m_logFileFullName);
                }
                catch
                {
                }
            }

            if (clearLog && File.Exists(m_logFileFullName))
            {
                try
                {
                    System.IO.File.Delete(m_logFileFullName);
                }
                catch (Exception)
                {
                }
            }

            if (m_IsDebug)
            {
                m_Messages = new ObservableCollection<string>();
                m_Messages.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(_messages_CollectionChanged);

                LogDebugMessage(null);
                FlushNoWait();
                AddFileSecurity(m_logFileFullName);
                LogDebugMessage("============DebugLog version: " + version + "============");
            }
        }

        static void _messages_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            Thread thrd = new Thread(FlushNoWait);
            thrd.Start();
        }

        private static void FlushNoWait()
        {
            Flush(false);
        }

        public static void Flush(bool waitForFlush = true)
        {
            if (FlushEntered)
            {
                int waitMs = 0;
                if (waitForFlush)
                {
                    while (FlushEntered)
                    {
                        Thread.Sleep(5);
                        System.Windows.Forms.Application.DoEvents();
                        waitMs += 5;
                        if (waitMs >= 5000)
                            break;
                    }
                }
                else
                {
                    return;
                }
            }

            if (FlushEntered)
                return;

            FlushEntered = true;
            try
            {

                lock (MessageLock)
                {
                    using (System.IO.StreamWriter writer = new System.IO.StreamWriter(m_logFileFullName, true))
                    {
                        int cnt = m_Messages.Count;
                        while (cnt > 0)
                        {

                            string message = m_Messages[0];
                            m_Messages.RemoveAt(0);
                            writer.WriteLine(message);
                            cnt = m_Messages.Count;
                        }
                        writer.Flush();
                        writer.Close();
                    }
                }

            }
            catch (Exception ex)
            {
                try
                {
                    System.IO.File.WriteAllText(Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\DebugLogException.txt_" + DateTime.Now.ToLongTimeString().Replace(':', '-'), ex.Message);
                }
                catch (Exception)
                {
                }
            }

            FlushEntered = false;
        }

        internal static void AddFileSecurity(string FileOrFolderName)
        {
            try
            {
                FileSystemAccessRule userFullControl = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.FullControl, AccessControlType.Allow);

                if (File.Exists(FileOrFolderName))
                {
                    FileSecurity fSecurity = File.GetAccessControl(FileOrFolderName);
                    fSecurity.AddAccessRule(userFullControl);
                    File.SetAccessControl(FileOrFolderName, fSecurity);
                }
                else if (Directory.Exists(FileOrFolderName))
                {
                    DirectorySecurity dSecurity = Directory.GetAccessControl(FileOrFolderName);
                    dSecurity.AddAccessRule(userFullControl);
                    Directory.SetAccessControl(FileOrFolderName, dSecurity);
                }
            }
            catch
            {
                //ignore
            }
        }

        public enum IndentType
        {
            None,
            Indent,
            Outdent,
            INDENT_NONE = None,
            Increase = Indent
        }

        public static void LogDebugMessage(string logMessage, IndentType indent = IndentType.None)
        {
            if (!m_IsDebug)
                return;
            if (indent == IndentType.Indent)
            {
                m_IndentCount += 2;
            }
            else if (indent == IndentType.Outdent)
            {
                m_IndentCount -= 2;
                if (m_IndentCount < 0)
                {
                    m_IndentCount = 0;
                }
                m_IndentStr = m_IndentCount > 0 ? string.Empty.PadRight(m_IndentCount) : string.Empty;
            }
            try
            {
                lock (MessageLock)
                {
                    if (logMessage != null)
                    {
                        m_Messages.Add(DateTime.Now.ToString() + ": " + m_IndentStr + logMessage);
                    }
                }
            }
            catch
            {
            }

            if (indent == IndentType.Indent)
            {
                m_IndentStr = string.Empty.PadRight(m_IndentCount);
            }
        }



    }

}
