/*
 * View models for a WPF feedback window. CustomerFeedbackVM backs the feedback form. Its label
 * texts are loaded from Translations on first read and cached. Its seven radio flags are kept
 * mutually exclusive, and any selection enables submit. Submit and temp-save hand the whole view
 * model to CfProcessing. MainWindowVM holds the current page and the overlay, changing them only
 * when the static Navigator raises its events; it falls back to a new CustomerFeedback and a new
 * PrivacyOverlay while nothing has been set. PrivacyOverlayVM supplies the overlay's texts and
 * hides it through Navigator. Both close paths end in the static MainWindowVM.HandleAppExit.
 * PayloadVM only carries strings.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using IXVEVO.SupportFramework.UI.Navigation;
using IXVEVO.SupportFramework.UI.ViewModel;
using IXVEVO.SupportFramework.HPSFReporting;
using IXVEVO.SupportFramework.Localization;
using BririDex.Views.Controls;
using BririDex.Views.Overlays;

namespace BririDex.Model
{
    /// <summary>
    /// customer feedback view modle, deals with logic of page control
    /// </summary>
    public class CustomerFeedbackVM : ViewModelBase
    {
        /// <summary>
        /// Exposed read-only through PrivacyVisibility; only ShowPrivacyWindow and
        /// ClosePrivacyWindow change it, and each raises the notification itself.
        /// </summary>
        private bool _privacyVisibility = false;
        private bool _radioButtonVisibility = true;
        /// <summary>
        /// Kept as a string starting at "Hidden" rather than a Visibility value; ShowPrivacy passes
        /// it through untouched.
        /// </summary>
        private string _showPrivacy = "Hidden";
        /// <summary>
        /// Chooses alternate texts: "3" or "4" switch HelpfulText, and "4" switches OptionNo1 to
        /// OptionNo4.
        /// </summary>
        private string _feedbackType2;
        /// <summary>
        /// A null text field means "not loaded yet". Each getter fills its field from Translations
        /// on first read and keeps it, so a value set through a setter is returned afterwards. The
        /// exception is a getter whose type branch fetches again on every read.
        /// </summary>
        private string _helpful = null;
        private string _yes = null;
        private bool _isSubmitEnabled = false;
        private string _optionYes1 = null;
        private bool _radioYes1IsCheck = false;
        private string _optionYes2 = null;
        private bool _radioYes2IsCheck = false;
        private string _no = null;
        private string _optionNo1 = null;
        private bool _radioNo1IsCheck = false;
        private string _optionNo2 = null;
        private bool _radioNo2IsCheck = false;
        private string _optionNo3 = null;
        private bool _radioNo3IsCheck = false;
        private string _optionNo4 = null;
        private bool _radioNo4IsCheck = false;
        private string _optionNo5 = null;
        private bool _radioNo5IsCheck = false;
        private string _moreText = null;
        /// <summary>
        /// Starts as an empty string rather than null, so CommentsText returns "" before the user
        /// types anything; it is user input and never translated.
        /// </summary>
        private string _commentsText = "";
        private string _feedbackText = null;
        private string _feedbackText2 = null;
        private string _privacy = null;
        private string _privacyStatement = null;
        private string _privacyLinkText = null;
        private string _sendFeedback = null;

        public ICommand IclickCommand { get; set; }
        public ICommand Ivisibility { get; set; }
        public ICommand CloseLinkBtn { get; set; }
        public ICommand CloseBtn { get; set; }
        public ICommand LinkBtn { get; set; }
        public ICommand PrivacyLinkBtn { get; set; }
        public ICommand SubmitBtn { get; set; }
        public ICommand ShowTempDataCommand { get; set; }

        /// <summary>
        /// main vm constructoer
        /// </summary>
        public CustomerFeedbackVM()
        {
            // Each command wraps one private handler. None of the handlers in this class uses the
            // parameter the binding passes in.
            CloseBtn = new RelayCommand((param) => this.CloseApp(param));
            CloseLinkBtn = new RelayCommand((param) => this.ClosePrivacyWindow(param));
            LinkBtn = new RelayCommand((param) => this.ShowPrivacyWindow(param));
            PrivacyLinkBtn = new RelayCommand((param) => this.LinkToOnlinePrivacy(param));
            SubmitBtn = new RelayCommand((param) => this.SubmitInput(param));
            ShowTempDataCommand = new RelayCommand((param) => this.ShowTempDataProc(param));
        }

        /// <summary>
        /// close privacy window clicked
        /// </summary>
        /// <param name="obj">reserved not used</param>
        public void ClosePrivacyWindow(object obj)
        {
            // Only the local flag is cleared and announced. No Navigator call is made here, so the
            // overlay shown in MainWindowVM is not hidden by this method.
            _privacyVisibility = false;
            OnPropertyChanged("PrivacyVisibility");
        }

        /// <summary>
        /// show privacy window clicked
        /// </summary>
        /// <param name="obj">reserved not used</param>
        private void ShowPrivacyWindow(object obj)
        {
            // Two separate things are switched on: the local flag read by bindings on this view
            // model, and, through Navigator, the overlay hosted by MainWindowVM. That overlay's
            // IsOverLayVisible changes only in its OverlayVisibilityChanged handler.
            _privacyVisibility = true;
            OnPropertyChanged("PrivacyVisibility");

            Navigator.SetOverlayVisibility(true);
        }

        /// <summary>
        /// link to online privacy handler
        /// </summary>
        /// <param name="obj">reserved not used</param>
        private void LinkToOnlinePrivacy(object obj)
        {
            // A new CfProcessing is built for every click; this view model keeps no processor
            // between calls.
            CfProcessing processor = new CfProcessing();
            processor.ShowOnlinePrivacy();
        }

        /// <summary>
        /// show temp data
        /// </summary>
        /// <param name="obj"></param>
        private void ShowTempDataProc(object obj)
        {
            CfProcessing processor = new CfProcessing();
            // The live view model is passed by reference, so the processor sees its public
            // properties, radio flags and CommentsText included, as they are at this moment.
            processor.ShowTempSave(this);
        }

        /// <summary>
        /// exit and close app
        /// </summary>
        /// <param name="obj">reserved not used</param>
        private void CloseApp(object obj)
        {
            // The main window's close: the report flags are set before the application shuts
            // down, so the exit report is sent.
            MainWindowVM.HandleAppExit();
        }

        /// <summary>
        /// submit button handle
        /// </summary>
        /// <param name="obj">reserved not used</param>
        private void SubmitInput(object obj)
        {
            // As in ShowTempDataProc, the view model itself is handed over rather than a snapshot,
            // so what gets sent depends on the property values at the time of the click.
            CfProcessing processor = new CfProcessing();
            processor.SendInputData(this);
        }

        /// <summary>
        /// property for call yes/no function
        /// </summary>
        public string TextValue
        {
            get
            {
                // Computed on every read with no backing field; each radio setter raises
                // "TextValue" so bindings refresh. Example: with RadioYes1IsCheck true the result
                // is "You have selected " followed by OptionYes1. Any other state, including a No
                // option checked or nothing checked, gives the OptionYes2 text. The format string
                // itself is fixed English.
                const string format = "You have selected {0}";
                var option = RadioYes1IsCheck ? OptionYes1 : OptionYes2;
                return string.Format(format, option);
            }
        }

        public string FeedbackType2
        {
            get { return _feedbackType2; }
            // Stores without raising a change notification. HelpfulText and OptionNo1 to OptionNo4
            // read this value, so they show a new type only when they are read again or their own
            // names are notified.
            set
            {
                _feedbackType2 = value;
            }
        }

        /// <summary>
        /// property privacy visibility
        /// </summary>
        public bool PrivacyVisibility { get { return _privacyVisibility; } }

        /// <summary>
        /// Plain flag starting true with no notification; a change made after the view binds is not
        /// pushed to it.
        /// </summary>
        public bool RadioButtonVisibility
        {
            get
            {
                return _radioButtonVisibility;
            }
            set
            {
                _radioButtonVisibility = value;
            }
        }

        public string HelpfulText
        {
            get
            {
                // Trace: on the first read with FeedbackType2 null, Cust_Fbck_loc_heading is
                // loaded and cached. With "3" or "4", every read fetches that type's heading again
                // and overwrites anything set. If FeedbackType2 later goes back to null, the last
                // fetched heading stays, because _helpful is no longer null.
                if (_helpful == null)
                {
                    _helpful = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_heading");
                }
                if (FeedbackType2 != null)
                {
                    if (FeedbackType2 == "3")
                    {
                        _helpful = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_heading_HPGen");
                    }
                    else if (FeedbackType2 == "4")
                    {
                        _helpful = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_heading_BNBGen");
                    }
                }
                return _helpful;
            }
            set
            {
                // A set value survives later reads only while FeedbackType2 is neither "3" nor
                // "4".
                _helpful = value;
                OnPropertyChanged("HelpfulText");
            }
        }

        public string ShowPrivacy
        {
            get
            {
                return _showPrivacy;
            }
            set
            {
                _showPrivacy = value;
                OnPropertyChanged("ShowPrivacy");
            }
        }

        public string Yes
        {
            get
            {
                if (_yes == null)
                {
                    _yes = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_yes");
                }
                return _yes;
            }
            set
            {
                _yes = value;
                OnPropertyChanged("Yes");
            }
        }

        /// <summary>
        /// Starts false. The radio setters turn it on when an option is checked, and nothing in
        /// this class turns it off again. Unchecking a selection therefore leaves submit enabled.
        /// </summary>
        public bool IsSubmitEnabled
        {
            get
            {
                return _isSubmitEnabled;
            }
            set
            {
                _isSubmitEnabled = value;
                OnPropertyChanged("IsSubmitEnabled");
            }
        }

        public string OptionYes1
        {
            get
            {
                if (_optionYes1 == null)
                {
                    _optionYes1 = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_fine_as_is");
                }
                // Every read, the first included, checks FeedbackType on the App's saveData, which
                // is a different source from FeedbackType2. The cast requires Application.Current
                // to be an App.
                var app = Application.Current as App;
                // If Application.Current is not an App, app is null and this line throws a
                // NullReferenceException; saveData must be non-null as well.
                if (app.saveData.FeedbackType == "4")
                {
                    // For type "4" the text is fetched again on every read, replacing any value
                    // that was set.
                    _optionYes1 = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_fine_as_is_BNBGen");
                    return _optionYes1;
                }
                return _optionYes1;
            }
            set
            {
                _optionYes1 = value;
                OnPropertyChanged("OptionYes1");
            }
        }

        public bool RadioYes1IsCheck
        {
            get
            {
                return _radioYes1IsCheck;
            }
            set
            {
                // The seven radio setters share one pattern: store, notify this name and
                // TextValue, then, when true, clear the six others. Clearing goes through their
                // setters with false, and a false value skips the block, so the chain stops after
                // one level. Example: with RadioNo3IsCheck true, setting this to true sets
                // RadioNo3IsCheck false with a notification. The already-false flags are set and
                // notified again.
                _radioYes1IsCheck = value;
                OnPropertyChanged("RadioYes1IsCheck");
                OnPropertyChanged("TextValue");
                if (value)
                {
                    // Set before the others are cleared; the order does not change the result,
                    // since clearing a flag never disables submit.
                    IsSubmitEnabled = true;
                    RadioYes2IsCheck = false;
                    RadioNo1IsCheck = false;
                    RadioNo2IsCheck = false;
                    RadioNo3IsCheck = false;
                    RadioNo4IsCheck = false;
                    RadioNo5IsCheck = false;
                }
            }
        }

        public string OptionYes2
        {
            get
            {
                if (_optionYes2 == null)
                {
                    // No type-specific variant here, unlike OptionYes1: this text is the same for
                    // every feedback type.
                    _optionYes2 = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_could_be_better");
                }
                return _optionYes2;
            }
            set
            {
                _optionYes2 = value;
                OnPropertyChanged("OptionYes2");
            }
        }

        public bool RadioYes2IsCheck
        {
            get
            {
                return _radioYes2IsCheck;
            }
            set
            {
                // Same exclusion pattern as RadioYes1IsCheck: checking this clears the other six
                // and enables submit.
                _radioYes2IsCheck = value;
                OnPropertyChanged("RadioYes2IsCheck");
                OnPropertyChanged("TextValue");
                if (value)
                {
                    IsSubmitEnabled = true;
                    RadioYes1IsCheck = false;
                    RadioNo1IsCheck = false;
                    RadioNo2IsCheck = false;
                    RadioNo3IsCheck = false;
                    RadioNo4IsCheck = false;
                    RadioNo5IsCheck = false;
                    IsSubmitEnabled = true;
                }

            }
        }

        public string No
        {
            get
            {
                if (_no == null)
                {
                    _no = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_no");
                }
                return _no;
            }
            set
            {
                _no = value;
                OnPropertyChanged("No");
            }
        }

        public string OptionNo1
        {
            get
            {
                if (_optionNo1 == null)
                {
                    _optionNo1 = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_not_expected");
                }
                // Unlike OptionYes1, the No options read FeedbackType2, not the App's saveData.
                // For "4", the variant text is fetched on every read and replaces any set value.
                if (FeedbackType2 != null && FeedbackType2 == "4")
                {
                    _optionNo1 = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_not_expected_BNBGen");
                }
                return _optionNo1;
            }
            set
            {
                _optionNo1 = value;
                OnPropertyChanged("OptionNo1");
            }
        }

        public bool RadioNo1IsCheck
        {
            get
            {
                return _radioNo1IsCheck;
            }
            set
            {
                // Same exclusion pattern; checking this clears both Yes flags and the other four
                // No flags.
                _radioNo1IsCheck = value;
                OnPropertyChanged("RadioNo1IsCheck");
                OnPropertyChanged("TextValue");
                if (value)
                {
                    IsSubmitEnabled = true;
                    RadioYes1IsCheck = false;
                    RadioYes2IsCheck = false;
                    RadioNo2IsCheck = false;
                    RadioNo3IsCheck = false;
                    RadioNo4IsCheck = false;
                    RadioNo5IsCheck = false;
                }

            }
        }

        public string OptionNo2
        {
            get
            {
                if (_optionNo2 == null)
                {
                    _optionNo2 = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_information_missing");
                }
                if (FeedbackType2 != null && FeedbackType2 == "4")
                {
                    _optionNo2 = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_information_missing_BNBGen");
                }
                return _optionNo2;
            }
            set
            {
                _optionNo2 = value;
                OnPropertyChanged("OptionNo2");
            }
        }

        public bool RadioNo2IsCheck
        {
            get
            {
                return _radioNo2IsCheck;
            }
            set
            {
                // Same exclusion pattern as the other radio setters.
                _radioNo2IsCheck = value;
                OnPropertyChanged("RadioNo2IsCheck");
                OnPropertyChanged("TextValue");
                if (value)
                {
                    IsSubmitEnabled = true;
                    RadioYes1IsCheck = false;
                    RadioYes2IsCheck = false;
                    RadioNo1IsCheck = false;
                    RadioNo3IsCheck = false;
                    RadioNo4IsCheck = false;
                    RadioNo5IsCheck = false;
                }

            }
        }

        public string OptionNo3
        {
            get
            {
                if (_optionNo3 == null)
                {
                    _optionNo3 = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_step_didnot_work");
                }
                if (FeedbackType2 != null && FeedbackType2 == "4")
                {
                    _optionNo3 = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_step_didnot_work_BNBGen");
                }
                return _optionNo3;
            }
            set
            {
                _optionNo3 = value;
                OnPropertyChanged("OptionNo3");
            }
        }

        public bool RadioNo3IsCheck
        {
            get
            {
                return _radioNo3IsCheck;
            }
            set
            {
                // Same exclusion pattern as the other radio setters.
                _radioNo3IsCheck = value;
                OnPropertyChanged("RadioNo3IsCheck");
                OnPropertyChanged("TextValue");
                if (value)
                {
                    IsSubmitEnabled = true;
                    RadioYes1IsCheck = false;
                    RadioYes2IsCheck = false;
                    RadioNo1IsCheck = false;
                    RadioNo2IsCheck = false;
                    RadioNo4IsCheck = false;
                    RadioNo5IsCheck = false;
                }

            }
        }

        public string OptionNo4
        {
            get
            {
                if (_optionNo4 == null)
                {
                    _optionNo4 = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_hard_to_understand");
                }
                if (FeedbackType2 != null && FeedbackType2 == "4")
                {
                    _optionNo4 = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_hard_to_understand_BNBGen");
                }
                return _optionNo4;
            }
            set
            {
                _optionNo4 = value;
                OnPropertyChanged("OptionNo4");
            }
        }

        public bool RadioNo4IsCheck
        {
            get
            {
                return _radioNo4IsCheck;
            }
            set
            {
                // Same exclusion pattern as the other radio setters.
                _radioNo4IsCheck = value;
                OnPropertyChanged("RadioNo4IsCheck");
                OnPropertyChanged("TextValue");
                if (value)
                {
                    IsSubmitEnabled = true;
                    RadioYes1IsCheck = false;
                    RadioYes2IsCheck = false;
                    RadioNo1IsCheck = false;
                    RadioNo2IsCheck = false;
                    RadioNo3IsCheck = false;
                    RadioNo5IsCheck = false;
                }

            }
        }

        public string OptionNo5
        {
            get
            {
                if (_optionNo5 == null)
                {
                    // Like OptionYes2, this has no type-specific variant.
                    _optionNo5 = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_other");
                }
                return _optionNo5;
            }
            set
            {
                _optionNo5 = value;
                OnPropertyChanged("OptionNo5");
            }
        }

        public bool RadioNo5IsCheck
        {
            get
            {
                return _radioNo5IsCheck;
            }
            set
            {
                // Same exclusion pattern; the last of the seven flags in the group.
                _radioNo5IsCheck = value;
                OnPropertyChanged("RadioNo5IsCheck");
                OnPropertyChanged("TextValue");
                if (value)
                {
                    IsSubmitEnabled = true;
                    RadioYes1IsCheck = false;
                    RadioYes2IsCheck = false;
                    RadioNo1IsCheck = false;
                    RadioNo2IsCheck = false;
                    RadioNo3IsCheck = false;
                    RadioNo4IsCheck = false;
                }
            }
        }

        public string MoreText
        {
            get
            {
                if (_moreText == null)
                {
                    _moreText = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_tell_us_more");
                }
                return _moreText;
            }
            set
            {
                _moreText = value;
                OnPropertyChanged("MoreText");
            }
        }

        public string FeedbackText
        {
            get
            {
                if (_feedbackText == null)
                {
                    // Loaded once and cached like the other labels; later translation changes are
                    // not picked up unless the field is set back to null.
                    _feedbackText = Translations.Instance.GetTranslationFromKey("FDK_TellUser");
                }
                return _feedbackText;
            }
            set
            {
                _feedbackText = value;
                OnPropertyChanged("FeedbackText");
            }
        }

        public string FeedbackText2
        {
            get
            {
                if (_feedbackText2 == null)
                {
                    _feedbackText2 = Translations.Instance.GetTranslationFromKey("FDK_Contact");
                }
                return _feedbackText2;
            }
            set
            {
                _feedbackText2 = value;
                OnPropertyChanged("FeedbackText2");
            }
        }

        public string CommentsText
        {
            get
            {
                // Holds what the user types; there is no translation lookup. The setter notifies
                // so a two-way binding and TextValue-style readers stay in step.
                return _commentsText;
            }
            set
            {
                _commentsText = value;
                OnPropertyChanged("CommentsText");
            }
        }

        public string Privacy
        {
            get
            {
                if (_privacy == null)
                {
                    _privacy = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_privacy_title");
                }
                return _privacy;
            }
            set
            {
                _privacy = value;
                OnPropertyChanged("Privacy");
            }
        }

        public string PrivacyStatement
        {
            get
            {
                if (_privacyStatement == null)
                {
                    // Built once and cached as four CRLF-terminated lines: statement 1, then
                    // statements 2 to 4, each prefixed with four spaces, a diamond and two spaces.
                    // Example: the parts "A", "B", "C", "D" give "A\r\n    ♦  B\r\n    ♦  C\r\n
                    // ♦  D\r\n". PrivacyOverlayVM builds the same parts with different spacing.
                    _privacyStatement = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_privacy_statement_1") + "\r\n";
                    _privacyStatement = _privacyStatement + "    ♦  " +
                            Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_privacy_statement_2") + "\r\n";
                    _privacyStatement = _privacyStatement + "    ♦  " +
                            Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_privacy_statement_3") + "\r\n";
                    _privacyStatement = _privacyStatement + "    ♦  " +
                            Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_privacy_statement_4") + "\r\n";
                }
                return _privacyStatement;

            }
            set
            {
                _privacyStatement = value;
                OnPropertyChanged("PrivacyStatement");
            }
        }

        public string PrivacyLinkText
        {
            get
            {
                if (_privacyLinkText == null)
                {
                    _privacyLinkText = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_online_privacy_link_text");
                }
                return _privacyLinkText;
            }
            set
            {
                _privacyLinkText = value;
                OnPropertyChanged("PrivacyLinkText");
            }
        }

        public string SendFeedback
        {
            get
            {
                if (_sendFeedback == null)
                {
                    _sendFeedback = Translations.Instance.GetTranslationFromKey("FDK_SendFeedback");
                }
                return _sendFeedback;
            }
            set
            {
                _sendFeedback = value;
                OnPropertyChanged("SendFeedback");
            }
        }

    }

    /// <summary>
    /// MainWindowVM main view model class
    /// </summary>
    class MainWindowVM : ViewModelBase
    {
        /// <summary>
        /// The two UserControl fields start null; the AppContent and OverlayContent getters fill
        /// them lazily with default pages.
        /// </summary>
        private string _resourceTitle = null;
        private string _feedbackText = null;
        private UserControl _currentusercontrol = null;
        private UserControl _currentoverlaycontrol = null;
        /// <summary>
        /// Starts Hidden, but the event handler only ever sets Visible or Collapsed. After the
        /// first hide, the overlay is therefore collapsed and takes no layout space.
        /// </summary>
        private Visibility _overlayvisible = Visibility.Hidden;
        private RelayCommand _closeCommand;

        public ICommand DispAboutCommand { get; set; }
        public ICommand CustomerFeedbackCommand { get; set; }
        public ICommand AppBackHome { get; set; }

        public RelayCommand CloseApp
        {
            get
            {
                // Created on first read and reused after that; it runs the same static
                // HandleAppExit as CustomerFeedbackVM's close command.
                return _closeCommand ?? (_closeCommand = new RelayCommand((param) => HandleAppExit()));
            }
        }

        /// <summary>
        /// main constructor
        /// </summary>
        public MainWindowVM()
        {
            // display about command
            DispAboutCommand = new RelayCommand((param) => this.HandlePrivacyCommand(param));

            // back to home command
            AppBackHome = new RelayCommand((param) => this.ReturnToHome(param));

            // add handlers
            Navigator.NavigationUpdated += HandleNavigationEvent;
            // Page and overlay changes reach this view model only through these three Navigator
            // events; nothing here queries Navigator for its state.
            Navigator.OverlayVisibilityChanged += HandleOverlayVisibilityChanged;
            Navigator.OverlayContentChanged += HandleOverlayContentChanged;
        }

        /// <summary>
        /// return to first/home content command
        /// </summary>
        /// <param name="sender">reserved</param>
        public void ReturnToHome(object sender)
        {
            // A new CustomerFeedback control is built each time rather than the current one being
            // reused.
            Navigator.NavigateToUserControl(new CustomerFeedback(), true);
        }

        private void HandleOverlayContentChanged(object sender, EventArgs args)
        {
            // The event's sender carries the new overlay content, not the object that raised it.
            // Any other sender, null included, is ignored, and the current overlay stays.
            if (sender is UserControl)
            {
                OverlayContent = (UserControl)sender;
            }
        }

        private void HandleOverlayVisibilityChanged(object sender, EventArgs args)
        {
            // The sender carries the visibility as a boxed bool. True maps to Visible, false to
            // Collapsed, and a non-bool sender changes nothing.
            if (sender is bool)
            {
                if ((bool)sender)
                {
                    IsOverLayVisible = Visibility.Visible;
                }
                else
                {
                    IsOverLayVisible = Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// Handle privacy statement command
        /// </summary>
        /// <param name="sender">reserved not used now</param>
        public void HandlePrivacyCommand(object sender)
        {
            // display slide in overlay page
            Navigator.SetOverlayVisibility(true);
        }

        /// <summary>
        /// Handle application exit, CloseApplicaiton command.
        /// </summary>
        internal static void HandleAppExit()
        {
            // The report flags are written only when CIPOptin is exactly "1"; for any other value
            // the application shuts down without touching them. They must be set before Shutdown
            // is called, because Shutdown begins closing the application.
            if (HPSFReporting.CIPOptin == "1")
            {
                Report.SubmitClicked = false;
                Report.NeedToSendReport = true;
            }

            Application.Current.Shutdown();
        }

        /// <summary>
        /// called by Xaml event handler when navigation update occurs
        /// </summary>
        public void HandleNavigationEvent(object sender, EventArgs args)
        {
            // A direct cast, unlike the overlay handler's type check. A sender that is not a
            // UserControl throws InvalidCastException. A null sender is stored, and the next
            // AppContent read then builds a new CustomerFeedback.
            AppContent = (UserControl)sender;
        }

        public string FeedbackText
        {
            get
            {
                if (_feedbackText == null)
                {
                    _feedbackText = Translations.Instance.GetTranslationFromKey("GLB_Feedback");
                }
                return _feedbackText;
            }
            set
            {
                _feedbackText = value;
                OnPropertyChanged("FeedbackText");
            }
        }

        public string ResourceTitle
        {
            get
            {
                if (_resourceTitle == null)
                {
                    _resourceTitle = Translations.Instance.GetTranslationFromKey("FDK_Title");
                }
                return _resourceTitle;
            }
            set
            {
                _resourceTitle = value;
                OnPropertyChanged("ResourceTitle");
            }
        }

        public Visibility IsOverLayVisible
        {
            get
            {
                return _overlayvisible;
            }
            set
            {
                _overlayvisible = value;
                OnPropertyChanged("IsOverLayVisible");
            }
        }

        public UserControl AppContent
        {
            get
            {
                // Until navigation supplies a page, a CustomerFeedback is created on first read
                // and kept. Setting null makes the next read create a fresh one.
                if (_currentusercontrol == null)
                {
                    _currentusercontrol = new CustomerFeedback();
                }
                return _currentusercontrol;
            }
            set
            {
                _currentusercontrol = value;
                OnPropertyChanged("AppContent");
            }
        }

        public UserControl OverlayContent
        {
            get
            {
                // Same lazy fallback as AppContent, with a PrivacyOverlay as the default overlay.
                if (_currentoverlaycontrol == null)
                {
                    _currentoverlaycontrol = new PrivacyOverlay();
                }
                return _currentoverlaycontrol;
            }
            set
            {
                _currentoverlaycontrol = value;
                OnPropertyChanged("OverlayContent");
            }
        }
    }

    /// <summary>
    ///  payload payload view mode
    /// </summary>
    public class PayloadVM : ViewModelBase
    {
        /// <summary>
        /// Auto-properties without change notification, despite the ViewModelBase base.
        /// DateCollected is a string too, so its format is whatever the caller assigns.
        /// </summary>
        public string FeedbackType { get; set; }
        public string SourceId { get; set; }
        public string PcTargetId { get; set; }
        public string ModelNumber { get; set; }
        public string ContextId_newSourcePoint { get; set; }
        public string ContextRevision_newContext { get; set; }
        public string QuestionaireInfo { get; set; }
        public string Comments { get; set; }
        public string DateCollected { get; set; }
        /// <summary>
        /// payload main constructor
        /// </summary>
        public PayloadVM()
        {

        }
    }

    /// <summary>
    /// PrivacyOverlayVM privacy overlay vm
    /// </summary>
    class PrivacyOverlayVM : ViewModelBase
    {
        string _ok = null;
        bool _privacyVisibility = false;
        string _privacyOverlayTitle = null;
        string _cfPrivacyStatement = null;
        string _privacyStatement = null;
        string _privacyLinkText = null;
        public ICommand PrivacyLinkBtn { get; set; }
        public ICommand HandleClosePrivacyWindow { get; set; }
        public ICommand AppBackHome { get; set; }
        /// <summary>
        /// PrivacyOverlayVM constructor
        /// </summary>
        public PrivacyOverlayVM()
        {
            // The commands wrap private handlers that ignore their parameter.
            HandleClosePrivacyWindow = new RelayCommand((param) => this.ClosePrivacyWindow(param));

            // back to home command
            AppBackHome = new RelayCommand((param) => this.ReturnToHome(param));

            PrivacyLinkBtn = new RelayCommand((param) => this.LinkToOnlinePrivacy(param));
        }

        /// <summary>
        /// return to first/home content command
        /// </summary>
        /// <param name="sender">reserved</param>
        public void ReturnToHome(object sender)
        {
        }

        /// <summary>
        /// close privacy window clicked
        /// </summary>
        /// <param name="obj">reserved not used</param>
        private void ClosePrivacyWindow(object obj)
        {
            // The overlay is hidden with the same Navigator call that ShowPrivacyWindow makes with
            // true. The flag is then cleared without a notification, so only later reads of
            // PrivacyVisibility see false.
            Navigator.SetOverlayVisibility(false);
            _privacyVisibility = false;
        }

        /// <summary>
        /// property privacy visibility
        /// </summary>
        public bool PrivacyVisibility { get { return _privacyVisibility; } }

        /// <summary>
        /// property privacy overlay title(window title)
        /// </summary>
        public string PrivacyOverlayTitle
        {
            get
            {
                if (_privacyOverlayTitle == null)
                {
                    // Uses the same key as CustomerFeedbackVM.Privacy, so both show one title
                    // text.
                    _privacyOverlayTitle = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_privacy_title");
                }
                return _privacyOverlayTitle;
            }
            set
            {
                _privacyOverlayTitle = value;
                OnPropertyChanged("PrivacyOverlayTitle");
            }
        }

        /// <summary>
        /// link to online privacy handler
        /// </summary>
        /// <param name="obj">reserved not used</param>
        private void LinkToOnlinePrivacy(object obj)
        {
            // Same handling as CustomerFeedbackVM.LinkToOnlinePrivacy: a new processor for each
            // click.
            CfProcessing processor = new CfProcessing();
            processor.ShowOnlinePrivacy();
        }

        /// <summary>
        /// property for privacy statement text
        /// </summary>
        public string PrivacyStatement
        {
            get
            {
                if (_privacyStatement == null)
                {
                    // Same four parts as CustomerFeedbackVM.PrivacyStatement. Here a blank line
                    // follows the first statement, and the bullets are indented by two spaces
                    // instead of four. Example: "A", "B", "C", "D" give "A\r\n\r\n  ♦  B\r\n  ♦
                    // C\r\n  ♦  D\r\n".
                    _privacyStatement = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_privacy_statement_1") + "\r\n\r\n";
                    _privacyStatement = _privacyStatement + "  ♦  " + Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_privacy_statement_2") + "\r\n";
                    _privacyStatement = _privacyStatement + "  ♦  " + Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_privacy_statement_3") + "\r\n";
                    _privacyStatement = _privacyStatement + "  ♦  " + Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_privacy_statement_4") + "\r\n";
                }
                return _privacyStatement;
            }
            set
            {
                _privacyStatement = value;
                OnPropertyChanged("PrivacyStatement");
            }
        }

        public string PrivacyLinkText
        {
            get
            {
                if (_privacyLinkText == null)
                {
                    _privacyLinkText = Translations.Instance.GetTranslationFromKey("Cust_Fbck_loc_online_privacy_link_text");
                }
                return _privacyLinkText;
            }
            set
            {
                _privacyLinkText = value;
                OnPropertyChanged("PrivacyLinkText");
            }
        }

        public string OK
        {
            get
            {
                // Checks for empty as well as null, unlike the other getters. Setting "" or null
                // makes the next read fetch GLB_Acknowledgment again, so this text can't stay
                // empty.
                if (string.IsNullOrEmpty(_ok))
                {
                    _ok = Translations.Instance.GetTranslationFromKey("GLB_Acknowledgment");
                }
                return _ok;
            }
            set
            {
                _ok = value;
                OnPropertyChanged("OK");
            }
        }
    }
}
