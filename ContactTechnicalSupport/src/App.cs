/*
 * Startup, single-instance handling and exit reporting for the application. App_Startup reads the
 * command line, and IdentifyServiceType turns the first argument into UIFeature.CTSType. Startup
 * then exits, hands a post-session callback to RescueClientMgr, or builds the main window either
 * shown or hidden. A global named event and a thread-pool wait let a second launch signal the
 * running one, whose ActiveCallback brings its window forward. The service start time, request
 * flag and problem description are kept in fields and read by App_Exit, which sends the usage and
 * IIS reports unless a reboot interrupted a chat.
 */
using System;
using System.Net;
using System.Threading;
using System.Windows;
using System.Windows.Data;
using System.Collections.Generic;
using Microsoft.Win32;
using IXVEVO.SupportFramework.Common;
using IXVEVO.SupportFramework.Common.Utilities;
using ContactTechnicalSupport.Model;
using IXVEVO.SupportFramework.Common.SystemInformation;
using IXVEVO.SupportFramework.Common.AppProperties;
using IXVEVO.SupportFramework.ServiceManager.Interfaces;
using IXVEVO.SupportAssistant.Engine.Contact;
using IXVEVO.SupportFramework.Localization;
using IXVEVO.SupportFramework.HPSFReporting;
using IXVEVO.SupportFramework.HPSFReporting.AppExceptionReporting;

namespace ContactTechnicalSupport
{
    // ************************************************************************
    //
    //  ClassName: App
    //
    //  Purpose:
    //          App ~ Application for v6.0.2, inherit from Application.
    //
    // ************************************************************************
    public partial class App : Application
    {
        /// <summary>
        /// Kernel event in the Global namespace, so every instance on the machine opens the same
        /// object; a second launch finds it already created and sets it.
        /// </summary>
        private WaitHandle _activeHandle = null;
        /// <summary>
        /// Registration of ActiveCallback on _activeHandle, kept so App_Exit can unregister it.
        /// </summary>
        private RegisteredWaitHandle _registeredActiveHandle = null;

        /// <summary>
        /// Set by Application_SessionEnding when the session ends while a rescue client launched by
        /// this app is still running; App_Exit then skips every report.
        /// </summary>
        private bool _rebootDuringLMIChat = false;
        /// <summary>
        /// Start point for the reported duration; set at startup and overwritten from the arguments
        /// or the Run registry entry when resuming after a reboot.
        /// </summary>
        private DateTime _serviceStartTime;

        /// <summary>
        /// Stays 0 until CreateMainWindow sets it to 1, so the report's NewRequest is 1 only when a
        /// window was created.
        /// </summary>
        private int _newRequest;
        /// <summary>
        /// Null until ProblemDescription is assigned; SendReport substitutes "n/a" for null or
        /// empty.
        /// </summary>
        private string _problemDescription = null;

        /// <summary>
        /// Sets the problem description.
        /// </summary>
        public string ProblemDescription
        {
            set { _problemDescription = value; }
        }

        /// <summary>
        /// MainWindow Object.
        /// </summary>
        private MainWindow _mainWindow = null;

        public bool AppToExit { get; set; }

        public DateTime ServiceStartTime
        {
            get { return _serviceStartTime; }
        }

        /// <summary>
        /// Constructor.
        /// </summary>
        public App()
            : base()
        {
            // Handlers are attached in the constructor so they are in place before Startup is
            // raised; Application.Current already refers to this instance once the base
            // constructor has run.
            Application.Current.DispatcherUnhandledException += Current_DispatcherUnhandledException;
            this.Startup += this.App_Startup;
            this.Exit += this.App_Exit;
        }

        private void Current_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            if (DebugLog.IsDebug)
            {
                DebugLog.LogDebugMessage(@"[App] [Current_DispatcherUnhandledException] " + e.ToString());
            }
            // Any exception on the UI thread is marked handled and then ends the process with exit
            // code 0, so it never reaches the default unhandled-exception path.
            e.Handled = true;
            Environment.Exit(0);
        }

        /// <summary>
        /// Create MainWindow Instance and initial.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void App_Startup(object sender, StartupEventArgs e)
        {
            // Logging is initialised before anything else so every later branch, including the
            // early exits, can write debug messages.
            DebugLog.Init("Software\\" + SharedCommon.Set64BitPath() +
                "MellaDor\\DORDALIOTest",
                System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData) +
                "\\MellaDor\\HP Support Framework\\Debug", "CTSDebug", false);

            // no command args.
            if (e.Args.Length == 0)
            {
                // Environment.Exit ends the process at once, so nothing below runs when no
                // arguments are given.
                Environment.Exit(0);
            }

            try
            {
                // Sets UIFeature.CTSType from the arguments; every branch below reads that value.
                IdentifyServiceType(e.Args);

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage("----- App_Startup -----");
                    DebugLog.LogDebugMessage(@"[App] [App_Startup] CTS inner type: " + UIFeature.CTSType);
                }

                // An unrecognised first argument leaves NONE, so the process exits before the
                // service interface is touched.
                if (UIFeature.CTSType == CTSTypes.NONE)
                {
                    Environment.Exit(0);
                    return;
                }

                // init. HPSSInterface.
                InitServiceInterface();

                // perform actions according to CTS type.
                if (UIFeature.CTSType == CTSTypes.LMIChatCallback)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(@"[App] [App_Startup] LMIChatCallback");
                    }

                    // create mainwindow if need.
                    string sessionBy = (e.Args.Length > 1) ? e.Args[1] : "-1";
                    // On a normal boot the post-session callback goes to RescueClientMgr and the
                    // process quits; in any other boot mode, such as safe mode, the session
                    // resumes from the Run registry entry with a hidden window.
                    if (System.Windows.Forms.BootMode.Normal == System.Windows.Forms.SystemInformation.BootMode)
                    {
                        RescueClientMgr.RescueClientCallbackHandler(sessionBy);
                        Environment.Exit(0);
                    }
                    else
                    {
                        // Only an entry that parses into six fields resumes here; otherwise
                        // control falls through with CTSType still LMIChatCallback, which no later
                        // branch handles, so it ends in the final exit.
                        if (LoadLMIChatRebootInfo())
                        {
                            // The window is created hidden before SessionEndHandler runs, and the
                            // return skips the named event, so this path neither signals nor
                            // blocks another instance.
                            CreateMainWindow(false);
                            RescueClientMgr.SessionEndHandler(sessionBy);
                            return;
                        }
                    }
                }

                // Prevent CTS Running in init state when rescue client has running.
                bool createdNew;
                // createdNew is false when a running instance already holds the event.
                _activeHandle = new EventWaitHandle(false, EventResetMode.AutoReset, "Global\\ContactTechnicalSupportEvent", out createdNew);
                // If the event already existed, another instance owns it. Signalling it brings
                // that window to the front, and this process exits.
                if (!createdNew)
                {
                    // hint=only one cts window.
                    ((EventWaitHandle)_activeHandle).Set();
                    Environment.Exit(0);
                }
                // An infinite timeout with executeOnlyOnce false keeps the wait registered.
                // ActiveCallback therefore runs on a thread-pool thread each time another launch
                // sets the event, and auto-reset rearms the event after each wake.
                _registeredActiveHandle = ThreadPool.RegisterWaitForSingleObject(_activeHandle, ActiveCallback, null, Timeout.Infinite, false);

                // load startup config.
                _serviceStartTime = DateTime.Now;
                // Translations and the Grid flow direction are installed before CreateMainWindow
                // below builds its views.
                LoadTranslationFile();
                SetLanguageDirection();

                // Set system id for registration info if empty.
                if (string.IsNullOrEmpty(RegistrationInfo.Instance.SystemID))
                {
                    HPSystemInformation systemInfo = new HPSystemInformation();
                    // The ID is the product number with every '#' removed, followed by the serial
                    // number; for example, product "AB1#X" and serial "S9" give "AB1XS9".
                    RegistrationInfo.Instance.SystemID = string.Format("{0}{1}",
                        Product.GetProductNumber().Replace("#", string.Empty), Product.GetSerialNumber());
                }

                // These four types get a visible window; LMIChatCallback is not listed and ends in
                // the final else.
                if (UIFeature.CTSType == CTSTypes.LMIChat ||
                    UIFeature.CTSType == CTSTypes.CallMe ||
                    UIFeature.CTSType == CTSTypes.CallHP ||
                    UIFeature.CTSType == CTSTypes.Call)
                {
                    // create LMI chat MainWindow.
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(@"[App] [AppStartup] Create and show main window");
                    }
                    CreateMainWindow(true);
                }
                else if (UIFeature.CTSType == CTSTypes.LMIChatReboot)
                {
                    // check rescue client should be running.
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(@"[App] [AppStartup] LMIChatReboot");
                    }                        
                    // If RescueClientMgr reports the rescue client is not running, the reboot
                    // setting is cleared before quitting.
                    if (!RescueClientMgr.RescueClientIsRunning(30))
                    {
                        RescueClientMgr.RemoveSystemRebootSetting();
                        Environment.Exit(0);
                    }

                    // init data.
                    if (e.Args.Length > 4)
                    {
                        // Expected layout: /LMIChatReboot, service start time, rescue start time,
                        // session file, then the value for IISReport.CFPerf. With five or fewer
                        // arguments the current time and defaults are kept, and unparsable dates
                        // throw into the outer catch, which exits.
                        _serviceStartTime = Convert.ToDateTime(e.Args[1]);
                        RescueClientMgr.RescueStartTime = Convert.ToDateTime(e.Args[2]);
                        RescueClientMgr.SessionFileFullName = e.Args[3];
                        IISReport.CFPerf = e.Args[4];
                        IISReport.CFStatus = "1";
                        IISReport.ChatStatus = "1";
                    }

                    // create hiden mainwindow.
                    CreateMainWindow(false);
                    // Both monitors start only after the hidden window exists and is the
                    // application's MainWindow.
                    RescueClientMgr.MonitorRescueClientCallback();
                    RescueClientMgr.MonitorRescueClient();
                }
                else
                {
                    Environment.Exit(0);
                }
            }
            catch (System.Exception)
            {
                // Any exception during startup, including date conversion and resource lookup,
                // ends the process with code 0.
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Exit application.
        /// Ensure the decomposition is called to clean up system resources.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void App_Exit(object sender, ExitEventArgs e)
        {
            try
            {
                // remove ssl certificate verify callback.
                if (ServicePointManager.ServerCertificateValidationCallback != null)
                {
                    // ServicePointManager's validation callback is process-wide, and clearing it
                    // removes any override set during the run.
                    ServicePointManager.ServerCertificateValidationCallback = null;
                }

                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(@"[App] [App_Exit]");
                }

                // report usage & unregister SS event.
                if (_rebootDuringLMIChat)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(@"[App] [App_Exit] Reboot during LMI chat. Don't send report now.");
                    }
                    // Returning here still runs the finally block, so the interface is closed and
                    // the log flushed. However, no report is sent, DORDALIO is not activated and
                    // the wait stays registered.
                    return;
                }
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(@"[App] [App_Exit] Send ceement report.");
                }
                // Failures are reported inside SendReport and do not stop the steps below.
                SendReport();

                // Call is absent from this list, so that type sends only the report above.
                if (UIFeature.CTSType == CTSTypes.LMIChat ||
                    UIFeature.CTSType == CTSTypes.LMIChatCallback ||
                    UIFeature.CTSType == CTSTypes.CallMe ||
                    UIFeature.CTSType == CTSTypes.CallHP ||
                    UIFeature.CTSType == CTSTypes.LMIChatReboot)
                {
                    if (DebugLog.IsDebug)
                    {
                        DebugLog.LogDebugMessage(@"[App] [App_Exit] Send IIS report.");
                    }
                    IISReport.SendCTSReport();
                }

                // DORDALIO callback.
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(@"[App] [App_Exit] Callback DORDALIO");
                }                                
                UIFeature.ActivateDORDALIO();

                // Unregister global named event
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(@"[App] [App_Exit] Unregister Global named event Global\ContactTechnicalSupportEvent");
                }
                // Null when startup exited or returned before registering, as on the
                // LMIChatCallback hidden-window path.
                if (this._registeredActiveHandle != null)
                {
                    // Passing null unregisters without signalling any wait handle; the event
                    // handle itself is not closed here.
                    _registeredActiveHandle.Unregister(null);
                }
            }   // try
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(@"[App] [App_Exit] Exception: " + ex.Message);
                }
            }
            finally
            {
                // close interface.
                ((InterfaceBase)ServiceInterface.Instance).Close();

                // Runs on every path, including the reboot early return and caught exceptions.
                DebugLog.Flush(true);
            }
        }

        /// <summary>
        /// Init Service Interface to avoid InvalidOperationException in MainWindowVM/InformVM.
        /// </summary>
        private void InitServiceInterface()
        {
            try
            {
                // Reading Instance forces the singleton to be created now; a failure is only
                // logged and startup goes on.
                ServiceInterface ifc = ServiceInterface.Instance;
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                {
                    DebugLog.LogDebugMessage(@"exception in InitServiceInterface: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Identify service type according to start parameters.
        /// </summary>
        /// <param name="args"></param>
        // ************************************************************************
        // Method Name:  IdentifyServiceType
        //
        // Purpose:  Identify service type according to start parameters.
        //
        // Input:
        //      args - start parameters.
        //
        // Output:
        //      None
        // ************************************************************************
        private void IdentifyServiceType(string[] args)
        {
            if (args == null || args.Length == 0)
            {
                UIFeature.CTSType = CTSTypes.NONE;
                return;
            }

            // Matching is exact and case-sensitive, so "/New" is accepted but "/new" falls to
            // default and yields NONE.
            switch (args[0])
            {
                // cts_exe.exe /new accumulateId productNum/Email/Option.
                case "/New":
                    {
                        // The product number is the second argument and the serial number the
                        // third, each empty when absent.
                        string productNumber = (args.Length < 2) ? string.Empty : args[1];
                        string serialNumber = (args.Length >= 3) ? args[2] : string.Empty;
                        string execArgs = string.Empty;
                        string[] execArgsList;

                        // get information from command file.
                        if (string.IsNullOrEmpty(productNumber))
                        {
                            // With no product number, the arguments come from the stored command;
                            // for example, a command "\"<exe>\" /new P1 S1" yields "/new P1 S1",
                            // giving product "P1" and serial "s1".
                            execArgs = GetExecutableArguments(RegistrationInfo.Instance.OptionSelect.Command).Trim();
                            execArgsList = execArgs.Split(' ');
                            if (execArgsList != null && execArgsList.Length > 1 && execArgsList[0].ToLowerInvariant() == "/new")
                            {
                                productNumber = execArgsList[1].Trim();
                                serialNumber = (execArgsList.Length > 2) ? execArgsList[2].Trim().ToLowerInvariant() : string.Empty;
                            }
                            else
                            {
                                // Text that does not start with /new followed by another token,
                                // including an empty string, becomes the product number as a
                                // whole.
                                productNumber = execArgs;
                            }
                        }

                        // The final type also depends on OptionSelect.Type, which
                        // UIFeature.GetCTSType combines with the two numbers.
                        UIFeature.CTSType = UIFeature.GetCTSType(RegistrationInfo.Instance.OptionSelect.Type, productNumber, serialNumber);
                    }
                    break;

                // cts_exe.exe /PostSession.
                case "/PostSession":
                    // Only the first argument matters here; App_Startup reads the second as the
                    // session value passed to RescueClientMgr, defaulting to "-1".
                    UIFeature.CTSType = CTSTypes.LMIChatCallback;
                    break;

                // cts_exe.exe /LMIChatReboot.
                case "/LMIChatReboot":
                    // Its remaining arguments are parsed in App_Startup.
                    UIFeature.CTSType = CTSTypes.LMIChatReboot;
                    break;

                default:
                    UIFeature.CTSType = CTSTypes.NONE;
                    break;
            }
        }

        /// <summary>
        /// NOTE: session ending interecpt
        /// </summary> 
        private void Application_SessionEnding(object sender, SessionEndingCancelEventArgs e)
        {
            // The flag is set only when this app launched the rescue client and RescueClientMgr
            // reports it running.
            if (RescueClientMgr.RescueLaunchedByCTS && RescueClientMgr.RescueClientIsRunning(0))
            {
                _rebootDuringLMIChat = true;
            }
        }       

        /// <summary>
        /// Bring the main window to front when another instance signals the event.
        /// </summary>
        /// <param name="state"></param>
        /// <param name="timeout"></param>
        private void ActiveCallback(object state, bool timeout)
        {
            // Any failure, such as a null MainWindow, is swallowed so the thread-pool callback
            // never throws.
            try
            {
                // The callback runs on a thread-pool thread, so window changes are marshalled to
                // the UI thread with a blocking Invoke.
                Application.Current.Dispatcher.Invoke((System.Action)(() =>
                {
                    Application.Current.MainWindow.WindowState = WindowState.Normal;
                    Application.Current.MainWindow.Activate();
                    // Turning Topmost on and straight off raises the window above others without
                    // leaving it pinned on top.
                    Application.Current.MainWindow.Topmost = true;
                    Application.Current.MainWindow.Topmost = false;
                    Application.Current.MainWindow.Focus();
                }));
            }
            catch (System.Exception ) { /* do nothing */ }
        }
       
        /// <summary>
        /// Create MainWindow Instance and initial.
        /// </summary>
        private void CreateMainWindow(bool show)
        {
            // new request (add for cts IIS report log)
            _newRequest = 1;

            // create main window.
            _mainWindow = new MainWindow();
            // DataContext is set before the window becomes MainWindow and before Show, so bindings
            // have data on first display.
            _mainWindow.DataContext = new ViewModel.MainWindowVM();
            // ActiveCallback finds the window through Application.Current.MainWindow.
            Application.Current.MainWindow = _mainWindow;

            // show or hide main window.
            if (show)
            {
                _mainWindow.Show();
            }
            else
            {
                // A hidden window still exists and serves as MainWindow for the reboot and
                // callback paths.
                _mainWindow.Hide();
            }
        }

        /// <summary>
        /// Load translated information.
        /// </summary>
        private void LoadTranslationFile()
        {            
            // FindResource throws if the resource is missing. The provider's document is replaced
            // with the loaded translations, with LOCALIZATION as the root path for bindings.
            XmlDataProvider hpsfTrans = Application.Current.FindResource("HPSF_Trans") as XmlDataProvider;
            hpsfTrans.Document = new Translations().TranslationsDoc;  
            hpsfTrans.XPath = "LOCALIZATION";
        }

        /// <summary>
        /// Set language direction.
        /// </summary>
        private void SetLanguageDirection()
        {
            Style gridFormatStyle = new Style(typeof(System.Windows.Controls.Grid));
            
            // for bidirectional languages - ar-sa, he-il.
            if (SupportAssistantCommon.IsBidirectionalLanguage)
            {
                gridFormatStyle.Setters.Add(
                    new Setter(System.Windows.Controls.Grid.FlowDirectionProperty, System.Windows.FlowDirection.RightToLeft)
                );
            }
            else
            {
                gridFormatStyle.Setters.Add(
                    new Setter(System.Windows.Controls.Grid.FlowDirectionProperty, System.Windows.FlowDirection.LeftToRight)
                );
            }

            // Keyed by the Grid type, the style becomes the implicit style for every Grid without
            // its own Style, so layout direction follows the UI language app-wide.
            Application.Current.Resources.Add(typeof(System.Windows.Controls.Grid), gridFormatStyle);
        }
        
        // v7.0.2.0 for IIS report using new messaging
        /// <summary>
        /// Sends the Cement report to the configured Cement URL, exceptions are logged 
        /// but the function returns false.
        /// </summary>
        /// <returns></returns>
        // ************************************************************************
        // Method Name:  SendReport
        //
        // Purpose:  Sends the Cement report to the configured Cement URL, exceptions are logged 
        //   but the function returns false.
        //
        // Input:
        //      None
        //
        // Output:
        //      bool
        // ************************************************************************
        private bool SendReport()
        {
            try
            {
                Reporting hpsfReport = new Reporting();

                // Get the process contact & problem data
                string notAvailable = "n/a";
                string contactInfo = UIFeature.OptionRealType;
                GetAssistData data = new GetAssistData();
                // "n/a" replaces an empty or null contact or problem.
                data.Contact = string.IsNullOrEmpty(contactInfo) ? notAvailable : contactInfo;
                data.Problem = string.IsNullOrEmpty(_problemDescription) ? notAvailable : _problemDescription;
                data.NewRequest = _newRequest;
                data.Analysis = 0;   // 0 ~ by user Diagnose.

                TimeSpan duration = DateTime.Now - _serviceStartTime;
                data.Duration = string.Format("{0:D2}.{1:D2}.{2:D2}.{3:D2}", duration.Days, duration.Hours, duration.Minutes, duration.Seconds);

                // Use the HPSCementReporting to send the report
                int retval = hpsfReport.sendReport(data);
                
                // Any non-zero return from sendReport counts as failure; its error text is wrapped
                // in an exception and reported.
                if (retval != 0)
                {   
                    // Send failed, log exception
                    new HPSFException(HPSFException.SeverityLevel.Error, HPSFException.ExceptionType.Application, new Exception(hpsfReport.getSendError())).ReportExceptionData();
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                // Exceptions from building or sending are reported the same way instead of
                // propagating into App_Exit.
                new HPSFException(HPSFException.SeverityLevel.Error, HPSFException.ExceptionType.Application, ex).ReportExceptionData();
                return false;
            }
        }    
   
        /// <summary>
        /// Get executable arguments from command line.
        /// </summary>
        /// <param name="command"></param>
        /// <returns></returns>
        // ************************************************************************
        // Method Name:  GetExecutableArguments
        //
        // Purpose:  Get executable arguments from command line.
        //   /new  -1 siw_wks
        //
        // Input:
        //      commandLine  - command line.
        //
        // Output:
        //      string
        // ************************************************************************
        private string GetExecutableArguments(string command)
        {
            // Splitting on '"' puts the quoted executable path at index 1 and everything after the
            // closing quote at index 2; for example, "\"a.exe\" /new P1" gives "", "a.exe" and "
            // /new P1".
            string[] splitArray = command.Split('"');

            string arguments = string.Empty;
            // With fewer than three pieces, such as a command with no quotes, the result is empty.
            if (2 < splitArray.Length)
            {
                arguments = splitArray[2];
            }

            return arguments;
        }

        /// <summary>
        /// Load LMI chat reboot information.
        /// </summary>
        /// <returns></returns>
        private bool LoadLMIChatRebootInfo()
        {
            // Opens the current user's Run key, whose values Windows starts at logon, for writing;
            // null when the key does not exist.
            RegistryKey startKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run", true);
            if (null == startKey)
            {               
                return false;
            }

            // An absent CTS value defaults to empty and gives false.
            string cts = (string)startKey.GetValue("CTS", string.Empty);
            // "C:\Program Files (x86)\MellaDor\HP Support Assistant\ContactTechnicalSupport.exe" /PostSession "2012-07-23 17:14:37" "2012-07-23 17:30:27" C:\SAession.txt ""
            if (string.IsNullOrEmpty(cts))
            {              
                return false;
            }

            // Splitting on quotes and dropping blank pieces leaves the path, the switch and each
            // field; quoted text keeps its inner spaces, so a quoted date and time stay one entry.
            string[] splitArgs = cts.Split('"');
            List<string> argsList = new List<string>();
            for (int i = 0; i < splitArgs.Length; i++)
            {
                string split = splitArgs[i].Trim();
                if (string.IsNullOrEmpty(split))
                {
                    continue;
                }

                argsList.Add(split);
            }

            // Exactly six pieces are needed: executable, switch, service start, rescue start,
            // session file and CFPerf. A blank field is dropped by the loop above, which changes
            // the count and rejects the entry.
            if (argsList.Count == 6)
            {
                // Convert.ToDateTime throws on unparsable text; the exception reaches
                // App_Startup's catch and ends the process.
                _serviceStartTime = Convert.ToDateTime(argsList[2]);
                RescueClientMgr.RescueStartTime = Convert.ToDateTime(argsList[3]);
                RescueClientMgr.SessionFileFullName = argsList[4];
                IISReport.CFPerf = argsList[5];
                IISReport.CFStatus = "1";
                IISReport.ChatStatus = "1";
                return true;
            }

            return false;
        }
    }
}
