/*
 * Base view model for the contact window. It supplies the window title from the contact type, the
 * close and feedback commands, and the overlay content and visibility that the view binds to. The
 * constructor subscribes to Navigator's overlay events, whose sender carries the new value, and
 * copies that value into OverlayContent and IsOverlayVisible. Derived classes set _currentPageID
 * as they change pages, and RunFeedback reads it through GetPageIndex to tell the feedback tool
 * which page is showing. Closing may offer a feedback prompt before the application shuts down.
 */
using ViewModelBase = IXVEVO.SupportFramework.UI.ViewModel.ViewModelBase;
using RelayCommand = IXVEVO.SupportFramework.UI.ViewModel.RelayCommand;
using ContactTechnicalSupport.Model;
using IXVEVO.SupportAssistant.Engine.Contact;
using IXVEVO.SupportFramework.Common.Utilities;
using IXVEVO.SupportFramework.Localization;
using IXVEVO.SupportFramework.ServiceManager;
using IXVEVO.SupportFramework.UI;
using IXVEVO.SupportFramework.UI.Navigation;
using IXVEVO.SupportFramework.UI.Utilities;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ContactTechnicalSupport.ViewModel
{
    public abstract class ContactWindowBaseVM : ViewModelBase
    {
        public ContactWindowBaseVM()
        {
            Navigator.OverlayVisibilityChanged += new EventHandler(Navigator_OverlayVisibilityChanged);
            Navigator.OverlayContentChanged += new EventHandler(Navigator_OverlayContentChanged);
        }


        #region Binding Properties

        public string Title
        {
            get
            {
                // Both chat variants share the chat title and Call has its own. Every other type,
                // such as CallMe, uses the display name of the option chosen at registration.
                if (UIFeature.CTSType == CTSTypes.LMIChat || UIFeature.CTSType == CTSTypes.LMIChatReboot)
                {
                    return Translations.Instance.GetTranslationFromKey("CON_Title_Chat");
                }
                else if (UIFeature.CTSType == CTSTypes.Call)
                {
                    return Translations.Instance.GetTranslationFromKey("CON_Title_Call");
                }
                else
                {
                    return RegistrationInfo.Instance.OptionSelect.DisplayName;
                }
            }   
        }

        #endregion

        #region Private Fields
        // Command
        private ICommand _closeCommand;
        private ICommand _feedbackCommand;

        // Others
        private bool _feedbackOverlayIsShown;
        /// <summary>
        /// This is the page the user is on, set by derived classes as they navigate. Overlays such
        /// as the exception page leave it unchanged, so feedback reports the page beneath them.
        /// </summary>
        protected ContactPageID _currentPageID;
        #endregion

        #region Command Delegates

        public ICommand CloseCommand
        {
            get
            {
                // The command is created on first read and then reused, so the view always binds
                // to the same instance.
                if (_closeCommand == null)
                    _closeCommand = new RelayCommand(param => OnCloseCommand());
                return _closeCommand;
            }
        }

        public ICommand FeedbackCommand
        {
            get
            {
                if (_feedbackCommand == null)
                    _feedbackCommand = new RelayCommand(param => RunFeedback());
                return _feedbackCommand;
            }
        }

        #endregion

        #region Command Actions

        public void OnCloseCommand()
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("[ContactWindowBaseVM] [OnCloseCommand]", DebugLog.IndentType.None);

            (Application.Current as App).AppToExit = true;

            // AppToExit is set before any prompt. _feedbackOverlayIsShown becomes true once the
            // prompt is raised, so a second close exits at once instead of prompting again.
            if (_feedbackOverlayIsShown)
            {
                ExitApp(null);
            }
            else
            {
                try
                {
                    IXVEVO.SupportFramework.CustomerFeedback feedback = new IXVEVO.SupportFramework.CustomerFeedback();
                    // The feedback component decides, for the "contact" context, whether to
                    // prompt. If it declines, the app exits straight away.
                    if (feedback.ShowFeedbackPrompt("contact"))
                    {
                        _feedbackOverlayIsShown = true;

                        Application.Current.MainWindow.Show();
                        // Both callbacks passed here end by calling ExitApp. RunFeedbackBeforeExit
                        // launches feedback first, while ExitApp quits directly.
                        IXVEVO.SupportFramework.UI.Utilities.MessageBox.Show(
                            Translations.Instance.GetTranslationFromKey("CON_Feedback"),
                            Title,
                            MessageBoxButton.OKCancel, MessageBoxImage.Asterisk,
                            RunFeedbackBeforeExit,
                            null,
                            null,
                            ExitApp,
                            Translations.Instance.GetTranslationFromKey("GLB_Acknowledgment"),
                            string.Empty, string.Empty,
                            Translations.Instance.GetTranslationFromKey("GLB_CancelButtonText"));
                    }
                    else
                    {
                        ExitApp(null);
                    }
                }
                catch
                {
                    // Any failure while building or showing the prompt still closes the
                    // application rather than leaving it open.
                    ExitApp(null);
                }
            }
        }

        private void RunFeedback()
        {
            // The feedback index comes from the page currently shown. For a page that GetPageIndex
            // does not map, the feedback tool receives -1.
            int index = GetPageIndex(UIFeature.OptionRealType, _currentPageID);
            IXVEVO.SupportFramework.CustomerFeedback feedback = new IXVEVO.SupportFramework.CustomerFeedback();
            feedback.LaunchCustomerFeedback(index);
        }

        private void RunFeedbackBeforeExit(object param)
        {
            RunFeedback();
            ExitApp(null);
        }

        private void ExitApp(object param)
        {
            if (DebugLog.IsDebug)
                DebugLog.LogDebugMessage("[ContactWindowBaseVM] [ExitApp]", DebugLog.IndentType.None);

            Application.Current.Shutdown();
        }

        /// <summary>
        /// Maps a contact page to the feedback tool's page number by converting the matching
        /// CTSPageIndex value. Any other page, such as EXCEPTION, END or OUTSIDE_WORKING_HOURS,
        /// returns -1.
        /// </summary>
        public int GetPageIndex(string contactOptionType, ContactPageID contactPageID)
        {
            switch (contactPageID)
            {
                case ContactPageID.CCLS_QUERY:
                    return Convert.ToInt32(CTSPageIndex.CCLSQuery);
                case ContactPageID.STEP_1:
                    return Convert.ToInt32(CTSPageIndex.Step1);
                case ContactPageID.STEP_2:
                    return Convert.ToInt32(CTSPageIndex.Step2);
                case ContactPageID.STEP_3:
                    return Convert.ToInt32(CTSPageIndex.Step3);
                case ContactPageID.CHAT:
                    return Convert.ToInt32(CTSPageIndex.ChatWindow);
                default:
                    return -1;
            }
        }
        #endregion

        #region Overlay
        private UserControl _currentoverlaycontrol;
        public UserControl OverlayContent
        {
            get { return _currentoverlaycontrol; }
            set
            {
                _currentoverlaycontrol = value;
                OnPropertyChanged("OverlayContent");
            }
        }

        /// <summary>
        /// The overlay starts collapsed, so none shows until it is set visible.
        /// </summary>
        private Visibility _overlayvisible = Visibility.Collapsed;
        public Visibility IsOverlayVisible
        {
            get { return _overlayvisible; }
            set
            {
                _overlayvisible = value;
                OnPropertyChanged("IsOverlayVisible");
            }
        }
        #endregion

        /// <summary>
        /// Navigator passes the new state as the sender rather than in the event args. A sender
        /// that is not a bool is ignored, and the overlay keeps its current visibility. The method
        /// is virtual so derived windows can react differently.
        /// </summary>
        protected virtual void Navigator_OverlayVisibilityChanged(object sender, EventArgs e)
        {
            if (sender is bool)
            {
                if ((bool)sender)
                    IsOverlayVisible = Visibility.Visible;
                else
                    IsOverlayVisible = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// As with visibility, the new overlay control arrives as the sender. Anything other than a
        /// UserControl leaves OverlayContent as it was.
        /// </summary>
        private void Navigator_OverlayContentChanged(object sender, EventArgs e)
        {
            if (sender is UserControl)
                OverlayContent = (UserControl)sender;
        }
    }
}
