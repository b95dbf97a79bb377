/*
 * Main window view model that drives the contact flow's pages. The constructor picks the first
 * page from the contact type. Next then swaps WindowContent for a new page view model, each built
 * with a reference back to this one, so pages can call Next themselves and share ServiceInfo,
 * CFCaseInfo and ExceptionDetail. Exception and outside-hours pages are instead handed to
 * Navigator as overlays on top of the current page. Zoom values are cached here and forwarded to
 * the inform page only while it is the live page.
 */
using ViewModelBase = IXVEVO.SupportFramework.UI.ViewModel.ViewModelBase;
using ContactTechnicalSupport.CommonHelp;
using ContactTechnicalSupport.Controls;
using ContactTechnicalSupport.Model;
using IXVEVO.SupportAssistant.Engine.Contact;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Localization;
using IXVEVO.SupportFramework.ServiceManager;
using IXVEVO.SupportFramework.UI.Navigation;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Media;

namespace ContactTechnicalSupport.ViewModel
{
    public class MainWindowVM : ContactWindowBaseVM
    {
        /// <summary>
        /// Named auto-reset event, opened or created at construction. The Global prefix places the
        /// name in the machine-wide namespace, so every session refers to the same event.
        /// </summary>
        private EventWaitHandle _mainWindowHandle;
        private ViewModelBase _windowContent;
        public ViewModelBase WindowContent
        {
            get
            {
                return _windowContent;
            }
            set
            {
                // Change notification fires only when a different page instance is assigned.
                if (_windowContent != value)
                {
                    _windowContent = value;
                    OnPropertyChanged("WindowContent");
                }
            }
        }
        public ExceptionInfo ExceptionDetail { get; set; }
        private string _step3Text;
        public string Step3Text 
        {
            get 
            {
                // The text is computed on first read and cached. CallMe uses the case-information
                // text and every other type uses the chat step 3 text. An empty translation is
                // looked up again on the next read.
                if (string.IsNullOrEmpty(_step3Text))
                {
                    if (UIFeature.CTSType == CTSTypes.CallMe)
                    {
                        _step3Text = Translations.Instance.GetTranslationFromKey("CON_CaseInfo");
                    }
                    else
                    {
                        _step3Text = Translations.Instance.GetTranslationFromKey("CON_Chat_Step3");
                    }
                }
                return _step3Text;
            }
        }
        public ChatContactOptions ServiceInfo { get; set; }
        public CareforceCase CFCaseInfo { get; set; }

        private GeneralTransform _winZoomInverse;
        public GeneralTransform WinZoomInverse
        {
            get
            {
                return _winZoomInverse;
            }
            set
            {
                _winZoomInverse = value;
                // The value is forwarded only while the inform page is live. Next clears
                // _informPage on steps 2 and 3 and applies the cached value when it builds a new
                // one.
                if (_informPage != null)
                {
                    _informPage.WinZoomInverse = value;
                }
            }
        }
        private double _winZoomValue;
        public double WinZoomValue
        {
            get
            {
                return _winZoomValue;
            }
            set
            {
                _winZoomValue = value;
                if (_informPage != null)
                {
                    // Font size scales from the base size of 15: a zoom of 1.5 gives 22.5.
                    _informPage.InputFontSize = _normalFontSize * _winZoomValue;
                }
            }
        }
        private double _normalFontSize = 15;

        public MainWindowVM()
            : base()
        {
            bool isMainWindowFirstCreated;
            _mainWindowHandle = new EventWaitHandle(false, EventResetMode.AutoReset, @"Global\ContactMainWindowEvent", out isMainWindowFirstCreated);

            // LMIChat, CallMe, CallHP and Call start at the case query page. Chat reboot and
            // callback skip to step 3, and any other type starts at step 1.
            if (UIFeature.CTSType == CTSTypes.LMIChat
                || UIFeature.CTSType == CTSTypes.CallMe
                || UIFeature.CTSType == CTSTypes.CallHP
                || UIFeature.CTSType == CTSTypes.Call)
            {
                Next(ContactPageID.CCLS_QUERY);
            }
            else if (UIFeature.CTSType == CTSTypes.LMIChatReboot
                || UIFeature.CTSType == CTSTypes.LMIChatCallback)
            {
                Next(ContactPageID.STEP_3);
            }
            else
            {
                Next(ContactPageID.STEP_1);
            }
        }

        InformVM _informPage;

        /// <summary>
        /// Page IDs set _currentPageID and replace WindowContent. The two overlay IDs leave both
        /// unchanged, and any other ID, such as END, does nothing.
        /// </summary>
        public void Next(ContactPageID nextPageID)
        {
            switch (nextPageID)
            {
                case ContactPageID.CCLS_QUERY:
                    _currentPageID = ContactPageID.CCLS_QUERY;
                    WindowContent = new CCLSQueryVM(this);
                    break;
                case ContactPageID.STEP_1:
                    _currentPageID = ContactPageID.STEP_1;
                    // A fresh inform page gets the cached zoom transform and scaled font size, so
                    // it matches the window's current zoom.
                    _informPage = new InformVM(this);
                    _informPage.WinZoomInverse = _winZoomInverse;
                    _informPage.InputFontSize = _normalFontSize * _winZoomValue;
                    WindowContent = _informPage;
                    break;
                case ContactPageID.STEP_2:
                    _currentPageID = ContactPageID.STEP_2;
                    WindowContent = new TransferVM(this);
                    // Dropping the reference stops the zoom setters from updating an inform page
                    // that is no longer shown.
                    _informPage = null;
                    break;
                case ContactPageID.STEP_3:
                    _currentPageID = ContactPageID.STEP_3;
                    WindowContent = new ConnectVM(this);
                    _informPage = null;
                    break;
                // ExceptionVM is built from this window, so callers set ExceptionDetail before
                // asking for this page, as TransferVM does.
                case ContactPageID.EXCEPTION:
                    Controls.Exception exceptionControl = new Controls.Exception() { DataContext = new ExceptionVM(this) };
                    Navigator.SetOverlayContent(exceptionControl);
                    Navigator.SetOverlayVisibility(true);
                    break;
                case ContactPageID.OUTSIDE_WORKING_HOURS:
                    OutsideWorkingHours outsideWorkingHoursControl = new OutsideWorkingHours() { DataContext = new OutsideWorkingHoursVM(this) };
                    Navigator.SetOverlayContent(outsideWorkingHoursControl);
                    Navigator.SetOverlayVisibility(true);
                    break;
            }
        }
    }
}
