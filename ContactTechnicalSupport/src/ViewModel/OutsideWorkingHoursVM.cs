/*
 * View model for the outside-working-hours overlay. It reads the service hours once, from the chat
 * service info when MainWindowVM has it and otherwise from the option chosen at registration, and
 * exposes them with localised labels. Its close command shuts the application down directly,
 * without the feedback prompt offered by the main window's close.
 */
using ViewModelBase = IXVEVO.SupportFramework.UI.ViewModel.ViewModelBase;
using RelayCommand = IXVEVO.SupportFramework.UI.ViewModel.RelayCommand;
using ContactTechnicalSupport.Model;
using IXVEVO.SupportAssistant.Engine.Contact;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Localization;
using IXVEVO.SupportFramework.ServiceManager;
using IXVEVO.SupportFramework.UI.Navigation;
using System.Windows;
using System.Windows.Input;

namespace ContactTechnicalSupport.ViewModel
{
    public class OutsideWorkingHoursVM : ViewModelBase
    {
        private string _workingHours;

        public OutsideWorkingHoursVM(MainWindowVM mainWindow)
        {
            _workingHours = mainWindow.ServiceInfo != null ? mainWindow.ServiceInfo.GetWorkingHours() : RegistrationInfo.Instance.OptionSelect.Time;
        }

        public string CloseButtonText
        {
            get
            {
                // The two call types show an acknowledgment label, and every other type shows
                // Close.
                if (UIFeature.CTSType == CTSTypes.CallMe || UIFeature.CTSType == CTSTypes.CallHP)
                {
                    return Translations.Instance.GetTranslationFromKey("GLB_Acknowledgment");
                }
                else
                {
                    return Translations.Instance.GetTranslationFromKey("GLB_Close");
                }
            }
        }

        public string WorkingHours
        {
            get { return _workingHours; }
        }

        public string WorkingHoursTip
        {
            // Any placeholder in the translated title is filled with an empty string, so the tip
            // shows the title text alone.
            get { return string.Format(Translations.Instance.GetTranslationFromKey("CON_CallInfo_title"), ""); }
        }

        #region Command
        private RelayCommand _closeCommand;
        public ICommand CloseCommand
        {
            get
            {
                if (_closeCommand == null)
                    _closeCommand = new RelayCommand(param => OnRequestClose());
                return _closeCommand;
            }
        }
        #endregion

        #region Command Implementation
        private void OnRequestClose()
        {
            Application.Current.Shutdown();
        }
        #endregion
    }
}
