using ViewModelBase = IXVEVO.SupportFramework.UI.ViewModel.ViewModelBase;
using RelayCommand = IXVEVO.SupportFramework.UI.ViewModel.RelayCommand;
using IXVEVO.SupportFramework.Localization;
using IXVEVO.SupportFramework.UI.Navigation;
using System.Windows.Input;

namespace ContactTechnicalSupport.ViewModel
{
    /// <summary>
    /// Overlay shown when a step fails: the error code (and its detail when the error says it may
    /// be shown); its button closes the program or goes back to the page the error names.
    /// </summary>
    public class ExceptionVM : ViewModelBase
    {
        private MainWindowVM _mainWindow;
        private ExceptionInfo _exception;
        private RelayCommand _okCommand;

        public ExceptionVM(MainWindowVM mainWindow)
        {
            _mainWindow = mainWindow;
            _exception = mainWindow.ExceptionDetail;
        }

        public string Message
        {
            get
            {
                string message = Translations.Instance.GetTranslationFromKey("CON_Exception") + " (" + _exception.Error.ErrorCode + ")";
                if (_exception.Error.ShowMessageInOfficialRelease && !string.IsNullOrEmpty(_exception.Error.Message))
                {
                    message += " " + _exception.Error.Message;
                }
                return message;
            }
        }

        public ICommand OKCommand
        {
            get
            {
                if (_okCommand == null)
                    _okCommand = new RelayCommand(param => OnOK());
                return _okCommand;
            }
        }

        private void OnOK()
        {
            Navigator.SetOverlayVisibility(false);
            if (_exception.NextPageID == ContactPageID.END)
            {
                _mainWindow.OnCloseCommand();
            }
            else
            {
                _mainWindow.Next(_exception.NextPageID);
            }
        }
    }
}
