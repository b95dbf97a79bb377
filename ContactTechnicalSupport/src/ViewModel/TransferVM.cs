/*
 * View model for step 2, which looks up the support case on a background thread while the page
 * shows. The worker extracts an incoming channel from the selected option's command and fetches
 * the case through SFDCClient. It then passes the result to the UI thread, where MainWindowVM.Next
 * moves on to step 3 or shows the exception overlay. The stop command and application exit both
 * signal _stopEvent and abort the worker, and the worker checks that event so a stopped transfer
 * does not navigate.
 */
using ViewModelBase = IXVEVO.SupportFramework.UI.ViewModel.ViewModelBase;
using RelayCommand = IXVEVO.SupportFramework.UI.ViewModel.RelayCommand;
using ContactTechnicalSupport.Model;
using IXVEVO.SupportAssistant.Engine.Contact;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Localization;
using IXVEVO.SupportFramework.ServiceManager;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Input;

namespace ContactTechnicalSupport.ViewModel
{
    public class TransferVM : ViewModelBase
    {
        #region Command
        private RelayCommand _stopCommand;
        public ICommand StopCommand
        {
            get
            {
                if (_stopCommand == null)
                    _stopCommand = new RelayCommand(param => OnStopCommand());
                return _stopCommand;
            }
        }

        public string Step3Text
        {
            get { return _mainWindow.Step3Text; }
        }
        #endregion

        #region Private Member
        private MainWindowVM _mainWindow;
        private Thread _transferThread;
        /// <summary>
        /// The event is polled with WaitOne(0), which returns at once. Once it is signalled, the
        /// worker skips navigation and error reporting.
        /// </summary>
        private AutoResetEvent _stopEvent = new AutoResetEvent(false);
        #endregion

        public TransferVM(MainWindowVM mainWindow)
        {
            _mainWindow = mainWindow;

            // Hooked so the worker is stopped when the app exits; Stop unhooks it, as it leaves
            // this step for a new one.
            Application.Current.Exit += new ExitEventHandler(Current_Exit);

            _transferThread = new Thread(TransferThreadProc);
            _transferThread.Start();
        }

        private void Current_Exit(object sender, ExitEventArgs e)
        {
            StopTransferThread();
        }

        /// <summary>
        /// This runs off the UI thread, so every call to Next goes through Dispatcher.Invoke,
        /// because the page change replaces state that the UI is bound to.
        /// </summary>
        public void TransferThreadProc(object param)
        {
            try
            {
                string incomingChannel = GetIncomingChannel();
                if (string.IsNullOrEmpty(incomingChannel))
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        _mainWindow.ExceptionDetail = new ExceptionInfo(new ErrorInfo("incomingChannel is empty", ErrorCode.UNKNOWN, false), ContactPageID.END);
                        _mainWindow.Next(ContactPageID.EXCEPTION);
                    }));
                    return;
                }

                SFDCClient client = new SFDCClient();
                CareforceCase caseInfo;
                ErrorInfo ei = client.GetCase(incomingChannel, out caseInfo);

                // Checked after the blocking case query, so a stop or exit during the call
                // discards its result instead of navigating.
                if (_stopEvent.WaitOne(0))
                {
                    return;
                }

                // Success stores the case for later pages and its number in UIFeature. If the
                // option marks the case as optional, a failed lookup still continues to step 3
                // with no case; otherwise the error goes to the exception overlay.
                if (ei.ErrorCode == ErrorCode.SUCCEED)
                {
                    _mainWindow.CFCaseInfo = caseInfo;
                    UIFeature.CFCaseNumber = caseInfo.CaseNumber;
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        _mainWindow.Next(ContactPageID.STEP_3);
                    }));
                }
                else if (RegistrationInfo.Instance.OptionSelect.CaseOptional)
                {
                    _mainWindow.CFCaseInfo = null;
                    UIFeature.CFCaseNumber = "";
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        _mainWindow.Next(ContactPageID.STEP_3);
                    }));
                }
                else
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        _mainWindow.ExceptionDetail = new ExceptionInfo(ei, ContactPageID.END);
                        _mainWindow.Next(ContactPageID.EXCEPTION);
                    }));
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug)
                    DebugLog.LogDebugMessage("[TransferVM] [TransferThreadProc] Exception: " + ex.ToString(), DebugLog.IndentType.None);
                // A failure shows the exception overlay, unless Stop or exit aborted the thread.
                if (!_stopEvent.WaitOne(0))
                {
                    Application.Current.Dispatcher.Invoke(new Action(() =>
                    {
                        _mainWindow.ExceptionDetail = new ExceptionInfo(new ErrorInfo(ex.Message, ErrorCode.UNKNOWN, false), ContactPageID.END);
                        _mainWindow.Next(ContactPageID.EXCEPTION);
                    }));
                }
            }
        }

        /// <summary>
        /// Pulls the quoted value after /title=" out of the option command. For a command ending in
        /// /title="abc", begin lands just past the opening quote, end lands at the closing one, and
        /// the result is abc. A missing or empty title, or no closing quote (end is -1, so end -
        /// begin is negative), gives an empty string, which the worker reports as an error.
        /// </summary>
        private string GetIncomingChannel()
        {
            string command = RegistrationInfo.Instance.OptionSelect.Command;
            if (string.IsNullOrEmpty(command))
                return string.Empty;

            int begin = command.IndexOf("/title=\"");
            if (begin < 0)
                return string.Empty;
            begin += "/title=\"".Length;
            int end = command.IndexOf("\"", begin);
            if (end - begin > 0)
                return command.Substring(begin, end - begin);
            return string.Empty;
        }

        private void OnStopCommand()
        {
            StopTransferThread();
            // Unhooking with a new delegate for the same method and instance removes the earlier
            // subscription, because such delegates compare equal.
            Application.Current.Exit -= new ExitEventHandler(Current_Exit);
            // Returns to step 1, where Next builds a fresh inform page.
            _mainWindow.Next(ContactPageID.STEP_1);
        }

        private void StopTransferThread()
        {
            // The event is set before the abort, so the worker's catch block, which receives the
            // abort, sees the stop and does not show the exception overlay.
            _stopEvent.Set();
            _transferThread.Abort();
        }
    }
}
