using ViewModelBase = IXVEVO.SupportFramework.UI.ViewModel.ViewModelBase;
using ContactTechnicalSupport.CommonHelp;
using ContactTechnicalSupport.Model;

namespace ContactTechnicalSupport.ViewModel
{
    /// <summary>
    /// Step 3. For a new chat it starts the remote-assistance client with the case, keeps the
    /// reboot entry and watches the client (the reboot and callback starts already do that in
    /// App); every type shows the case number, grouped by FormatSessionID.
    /// </summary>
    public class ConnectVM : ViewModelBase
    {
        private MainWindowVM _mainWindow;

        public ConnectVM(MainWindowVM mainWindow)
        {
            _mainWindow = mainWindow;
            if (UIFeature.CTSType != CTSTypes.LMIChat)
            {
                return;
            }

            ChatContactOptions serviceInfo = mainWindow.ServiceInfo ?? new ChatContactOptions();
            // An optional case that could not be created still starts a session, without a case.
            if (RescueClientMgr.LaunchRescueClient(serviceInfo.GetCompanyID(), serviceInfo.GetChannelName(), mainWindow.CFCaseInfo ?? new CareforceCase()))
            {
                RescueClientMgr.SetSystemRebootSetting();
                RescueClientMgr.MonitorRescueClientCallback();
                RescueClientMgr.MonitorRescueClient();
            }
            else
            {
                mainWindow.ExceptionDetail = new ExceptionInfo(new ErrorInfo("The remote assistance client did not start", ErrorCode.UNKNOWN, false), ContactPageID.END);
                mainWindow.Next(ContactPageID.EXCEPTION);
            }
        }

        public string Step3Text
        {
            get { return _mainWindow.Step3Text; }
        }

        public string CaseNumber
        {
            get { return StringFormat.FormatSessionID(UIFeature.CFCaseNumber); }
        }
    }
}
