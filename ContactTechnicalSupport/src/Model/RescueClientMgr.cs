/*
 * Hands a support case to the CallingCard rescue client and ends this app when the rescue session
 * is over. LaunchRescueClient writes the case and contact details to a random XML file in the temp
 * folder and starts CallingCard.exe with that file as its custom config.
 * MonitorRescueClientCallback starts a one-shot named pipe server. The single line that server
 * receives leads to SessionEndHandler, which deletes the session file and runs the main view
 * model's close command. Lines reach the pipe through RunNamedPipeClient, sent either by
 * RescueClientCallbackHandler or by the monitor timer once no CallingCard process is found. Each
 * send first removes the Run registry value that SetSystemRebootSetting writes.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Pipes;
using System.Xml;
using System.Xml.Serialization;
using System.Timers;
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using ContactTechnicalSupport.ViewModel;

using IXVEVO.SupportFramework.Common;
using IXVEVO.SupportFramework.Common.AppProperties;
using IXVEVO.SupportFramework.Common.Utilities;

namespace ContactTechnicalSupport.Model
{
    public class RescueClientMgr
    {
        /// <summary>
        /// The server thread and RunNamedPipeClient both open this name on the local machine. The
        /// server allows a single instance, so each MonitorRescueClientCallback call serves one
        /// connection.
        /// </summary>
        private static string _pipeName = "CTSPipe_For_PostSession_Callback";
        private static System.Timers.Timer _rescueMonitorTimer = null;

        /// <summary>
        /// SaveRescueSessionFile serializes this with XmlSerializer, so each public field becomes
        /// an element of the same name in the session file. The public parameterless constructor is
        /// what XmlSerializer needs to create the type.
        /// </summary>
        public class RescueSession
        {
            public string CallBackApp;
            public string CallBackArg;
            public string Name;
            public string Comment1;        // Email
            public string Comment2;        // Problem description
            public string Comment3;        // Product Full Name
            public string Comment4;        // Careforce Case #
            public string Comment5;        // Careforce Case ID
            public string CompanyID;
            public string ChannelName;

            public RescueSession()
            {
            }
        }

        /// <summary>
        /// Set from the result of Process.Start in LaunchRescueClient. If an exception is thrown
        /// before that point, for example while the session file is written, it keeps its earlier
        /// value.
        /// </summary>
        public static bool RescueLaunchedByCTS { get; private set; }
        /// <summary>
        /// SaveRescueSessionFile assigns this before it opens the file. It is later used to delete
        /// the file and to build the reboot Run value. While it is null, DeleteRescueSessionFile
        /// does nothing, because File.Exists returns false.
        /// </summary>
        public static string SessionFileFullName { get; set; }
        public static DateTime RescueStartTime { get; set; }

        /// <summary>
        /// Returns false when CallingCard.exe is missing, when the process does not start, or when
        /// any step throws. The session file is written while the argument string is built, so it
        /// exists before the process starts and is deleted again on failure. ChatStatus is set only
        /// on the path with no exception.
        /// </summary>
        public static bool LaunchRescueClient(string companyID, string channelName, CareforceCase cfCase)
        {
            try
            {
                string exePath = GetCallingCardExecutablePath();
                if (string.IsNullOrEmpty(exePath))
                {
                    return false;
                }

                if (!File.Exists(exePath))
                {
                    return false;
                }

                Process process = new Process();
                process.StartInfo.FileName = exePath;
                process.StartInfo.Arguments = "-customconfig " 
                    + "\"" + SaveRescueSessionFile(companyID, channelName, cfCase) + "\""
                    + " -hidefooter -skip_update -grantpermissions -accept_eula -exit_on_session_end -exit_on_error -storecustomconfig -hidemenu";
                bool isStarted = process.Start();

                RescueStartTime = DateTime.Now;
                RescueLaunchedByCTS = isStarted;
                if (!isStarted)
                {
                    DeleteRescueSessionFile();
                }

                IISReport.ChatStatus = isStarted ? "1" : "0";
                return isStarted;
            }
            catch (Exception)
            {
                // This also catches exceptions from SaveRescueSessionFile. If one is thrown before
                // SessionFileFullName is reassigned, the file deleted is the one named by the
                // earlier session.
                DeleteRescueSessionFile();
                return false;
            }
        }

        /// <summary>
        /// Polls once a second for any process named CallingCard, not only one started here. The
        /// sleep follows each failed check, so a false result takes at least one second. With 0 or
        /// 1 there is one check and one sleep. With 3 there are checks at about 0, 1 and 2 seconds,
        /// and false returns near 3 seconds.
        /// </summary>
        public static bool RescueClientIsRunning(int waitingSeconds)
        {
            int index = 0;
            do
            {
                Process[] processes = Process.GetProcessesByName("CallingCard");
                if (processes.Length > 0)
                {
                    return true;
                }
                Thread.Sleep(1000);
                index++;
                
            } while (index < waitingSeconds);

            return false;
        }

        public static void MonitorRescueClient()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[RescueClientMgr] [MonitorRescueClientCallback]");
            }

            _rescueMonitorTimer = new System.Timers.Timer();
            _rescueMonitorTimer.Interval = 2000;
            _rescueMonitorTimer.AutoReset = true;
            _rescueMonitorTimer.Elapsed += new ElapsedEventHandler(_rescueMonitorTimer_Elapsed);
            _rescueMonitorTimer.Start();
        }

        /// <summary>
        /// The server thread blocks in WaitForConnection until some client writes to the pipe, so
        /// it must be started before any callback can arrive. It is a background thread, so a wait
        /// that no callback ends does not keep the process alive when the app exits.
        /// </summary>
        public static void MonitorRescueClientCallback()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[RescueClientMgr] [MonitorRescueClientCallback]");
            }

            Thread serverThread = new Thread(NamedPipeServerThread);
            serverThread.IsBackground = true;
            serverThread.Start();
        }

        /// <summary>
        /// Sends the value to the pipe with a 60-second connect timeout. If no server listens
        /// within that time, the error is only logged. The reboot Run value is removed in either
        /// case.
        /// </summary>
        public static void RescueClientCallbackHandler(string postSessionValue)
        {
            RunNamedPipeClient(postSessionValue, 60 * 1000);
        }

        /// <summary>
        /// Writes a "CTS" value under the current user's Run key, so that Windows starts
        /// ContactTechnicalSupport.exe with /LMIChatReboot at the next logon. The value passes the
        /// service start time, rescue start time, session file path and CFPerf as quoted arguments.
        /// An existing non-empty value is kept unchanged. Any exception leaves the key as it was.
        /// </summary>
        public static void SetSystemRebootSetting()
        {
            try
            {
                RegistryKey ctsKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                if (ctsKey == null)
                    return;

                string existingValue = (string)ctsKey.GetValue("CTS", "");
                if (!string.IsNullOrEmpty(existingValue))
                {
                    ctsKey.Close();
                    return;
                }

                // If the current application is not an App, app is null and reading
                // ServiceStartTime throws into the empty catch, so nothing is written.
                App app = System.Windows.Application.Current as App;
                string ctsPath = SupportAssistantCommon.MainAppPath + @"Resources\Contact\ContactTechnicalSupport.exe";
                string ctsValue = string.Format("\"{0}\" /LMIChatReboot \"{1}\" \"{2}\" \"{3}\" \"{4}\"",
                    ctsPath, app.ServiceStartTime.ToString(),
                    RescueClientMgr.RescueStartTime.ToString(),
                    RescueClientMgr.SessionFileFullName,
                    IISReport.CFPerf);
                
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[RescueClientMgr] [SetSystemRebootSetting] Set CTS reboot setting: " + ctsValue);
                }

                ctsKey.SetValue("CTS", ctsValue);
                ctsKey.Close();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// RegistryKey.DeleteValue throws when the value does not exist. That exception is
        /// swallowed, so this may be called when no value was set.
        /// </summary>
        public static void RemoveSystemRebootSetting()
        {
            try
            {
                RegistryKey ctsKey = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
                if (ctsKey == null)
                    return;

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[RescueClientMgr] [SetSystemRebootSetting] Delete CTS reboot setting");
                }

                ctsKey.DeleteValue("CTS");
            }
            catch (Exception)
            {
            }
        }

        public static void SessionEndHandler(string postSessionValue)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[RescueClientMgr] [SessionEndHandler]");
            }

            DeleteRescueSessionFile();
            // WPF windows and their DataContext may only be used on the dispatcher thread, and
            // this runs on the pipe thread. Invoke blocks that thread until the close command
            // returns.
            System.Windows.Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                MainWindow window = System.Windows.Application.Current.MainWindow as MainWindow;
                MainWindowVM mainWindowVM = window.DataContext as MainWindowVM;
                if (mainWindowVM != null)
                {
                    mainWindowVM.OnCloseCommand();
                }
            }));
        }

        /// <summary>
        /// Does nothing while a CallingCard process exists. Once none is found, the timer is closed
        /// so it stops ticking. After a 2-second pause, "-1" is sent with a zero connect timeout.
        /// If the server has already handled a real callback and no longer listens, that connect
        /// fails and the failure is only logged.
        /// </summary>
        private static void _rescueMonitorTimer_Elapsed(object sender, ElapsedEventArgs e)
        {            
            if (RescueClientIsRunning(0))
            {                
                return;
            }

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[RescueClientMgr] [_rescueMonitorTimer_Elapsed] Rescue is not running! CTS should exit by call back or by itself.");
            }

            _rescueMonitorTimer.Close();

            Thread.Sleep(2000);

            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[RescueClientMgr] [_rescueMonitorTimer_Elapsed] Make a fake client to trigger session end event just in case if rescue client doesn't call back CTS.");
            }
            RunNamedPipeClient("-1", 0);
        }

        /// <summary>
        /// Serves one connection. It blocks until a client connects, reads one line, then calls
        /// SessionEndHandler even if the read failed. The value stays "-1" when reading throws an
        /// IOException. It becomes null when the client closes without writing, because ReadLine
        /// returns null at end of stream.
        /// </summary>
        private static void NamedPipeServerThread()
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[RescueClientMgr] [NamedPipeServerThread]");
            }

            string postSessionValue = "-1";
            using (NamedPipeServerStream stream = new NamedPipeServerStream(_pipeName, PipeDirection.In, 1))
            {
                stream.WaitForConnection();
                try
                {
                    using (StreamReader reader = new StreamReader(stream))
                    {
                        postSessionValue = reader.ReadLine();
                        stream.Disconnect();
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[RescueClientMgr] [NamedPipeServerThread] post session value: " + postSessionValue);
                        }
                    }
                }
                catch (IOException)
                {
                }
            }

            SessionEndHandler(postSessionValue);
        }

        /// <summary>
        /// Removes the reboot Run value before connecting, so that entry is cleared even when the
        /// connect fails. connectTimeout is in milliseconds. Every exception is logged and
        /// swallowed, so callers cannot tell whether the line arrived.
        /// </summary>
        private static void RunNamedPipeClient(string postSessionVal, int connectTimeout)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage("[RescueClientMgr] [RunNamedPipeClient]");
            }

            try
            {
                RemoveSystemRebootSetting();

                using (NamedPipeClientStream stream = new NamedPipeClientStream(".",
                    _pipeName, PipeDirection.Out, PipeOptions.None))
                {
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        stream.Connect(connectTimeout);
                        if (DebugLog.IsDebug)
                        {
                            DebugLog.LogDebugMessage("[RescueClientMgr] [RunNamedPipeClient] Call back message has been passed to CTS.");
                        }
                        writer.AutoFlush = true;
                        writer.WriteLine(postSessionVal);
                    }
                }
            }
            catch (Exception e)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("[RescueClientMgr] [RunNamedPipeClient] Exception: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Builds the session from RegistrationInfo, the product name and the case, then writes it
        /// as indented UTF-8 XML with a declaration to a new temp file. It sets SessionFileFullName
        /// and returns the same path. A null cfCase throws here, and LaunchRescueClient catches it.
        /// </summary>
        private static string SaveRescueSessionFile(string companyID, string channelName, CareforceCase cfCase)
        {
            RescueSession rescueSession = new RescueSession();
            rescueSession.CallBackApp = SupportAssistantCommon.MainAppPath + @"Resources\Contact\ContactTechnicalSupport.exe";
            rescueSession.CallBackArg = "/PostSession";
            rescueSession.Name = IXVEVO.SupportAssistant.Engine.Contact.RegistrationInfo.Instance.FirstName + " " + IXVEVO.SupportAssistant.Engine.Contact.RegistrationInfo.Instance.LastName;
            rescueSession.Comment1 = IXVEVO.SupportAssistant.Engine.Contact.RegistrationInfo.Instance.Email;
            rescueSession.Comment2 = IXVEVO.SupportAssistant.Engine.Contact.RegistrationInfo.Instance.ProblemDescription;
            rescueSession.Comment4 = cfCase.CaseNumber;
            rescueSession.Comment3 = Product.GetProductFullName();           
            rescueSession.Comment5 = cfCase.Id;
            rescueSession.CompanyID = companyID;
            rescueSession.ChannelName = channelName;

            XmlWriterSettings settings = new XmlWriterSettings();
            settings.Indent = true;
            settings.OmitXmlDeclaration = false;
            settings.Encoding = Encoding.UTF8;

            SessionFileFullName = GetRescueSessionFileName();
            using (FileStream fs = new FileStream(SessionFileFullName, FileMode.Create, FileAccess.Write))
            {
                using (XmlWriter writer = XmlWriter.Create(fs, settings))
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(RescueSession));
                    serializer.Serialize(writer, rescueSession);
                }
            }

            return SessionFileFullName;
        }

        private static void DeleteRescueSessionFile()
        {
            if (File.Exists(SessionFileFullName))
            {
                File.Delete(SessionFileFullName);
            }
        }

        private static string GetCallingCardExecutablePath()
        {
            return SupportAssistantCommon.MainAppPath + @"Resources\Contact\CallingCard.exe";
        }

        /// <summary>
        /// Produces names such as 483920.xml in the temp folder. Random.Next excludes its upper
        /// bound, so the numbers run from 100000 to 999998. GetTempPath ends with a separator, so
        /// concatenation gives a valid path. The loop repeats until the name is unused.
        /// </summary>
        private static string GetRescueSessionFileName()
        {
            string path;
            do
            {
                var random = new Random();
                string fileName = random.Next(100000, 999999).ToString() + ".xml";
                path = Path.GetTempPath() + fileName;
            }
            while (File.Exists(path));

            return path;
        }
    }
}
