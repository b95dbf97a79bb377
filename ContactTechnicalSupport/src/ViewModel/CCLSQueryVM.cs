using ViewModelBase = IXVEVO.SupportFramework.UI.ViewModel.ViewModelBase;
using ContactTechnicalSupport.Model;
using IXVEVO.SupportFramework.Common.Utilities;
using System;
using System.Threading;
using System.Windows;

namespace ContactTechnicalSupport.ViewModel
{
    /// <summary>
    /// The first page of the chat and call types: asks the CCLS service for the contact option's
    /// working hours on a background thread, keeps the answer as the window's ServiceInfo and goes
    /// on to step 1, to the outside-working-hours overlay or to the exception overlay.
    /// </summary>
    public class CCLSQueryVM : ViewModelBase
    {
        private MainWindowVM _mainWindow;

        public CCLSQueryVM(MainWindowVM mainWindow)
        {
            _mainWindow = mainWindow;
            new Thread(QueryThreadProc) { IsBackground = true }.Start();
        }

        private void QueryThreadProc()
        {
            ChatContactOptions serviceInfo;
            ErrorInfo ei = new CCLSClient().GetContactOptionInfo(out serviceInfo);
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("[CCLSQueryVM] [QueryThreadProc] " + ei.ErrorCode + " " + ei.Message, DebugLog.IndentType.None);

            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                _mainWindow.ServiceInfo = serviceInfo;
                if (ei.ErrorCode == ErrorCode.SUCCEED)
                {
                    _mainWindow.Next(ContactPageID.STEP_1);
                }
                else if (ei.ErrorCode == ErrorCode.OUTSIDE_WORKING_HOURS)
                {
                    _mainWindow.Next(ContactPageID.OUTSIDE_WORKING_HOURS);
                }
                else
                {
                    _mainWindow.ExceptionDetail = new ExceptionInfo(ei, ContactPageID.END);
                    _mainWindow.Next(ContactPageID.EXCEPTION);
                }
            }));
        }
    }
}
