/*
 * Loads the saved registration into the fields when built and writes the trimmed fields back only
 * through NextCommand. PhoneNumberIsValid, AcceptTerms, WinZoomInverse and InputFontSize raise a
 * change notice when set, so bindings refresh. The five text fields raise none and are only read
 * when Next runs. OnNext checks the rules again itself, so nothing is saved and the page stays put
 * until they pass.
 */
using ViewModelBase = IXVEVO.SupportFramework.UI.ViewModel.ViewModelBase;
using RelayCommand = IXVEVO.SupportFramework.UI.ViewModel.RelayCommand;
using ContactTechnicalSupport.CommonHelp;
using ContactTechnicalSupport.Model;
using IXVEVO.SupportAssistant.Engine.Contact;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ContactTechnicalSupport.ViewModel
{
    /// <summary>
    /// Step 1: the user's name, email, phone and problem, filled from the saved registration.
    /// Next is allowed once the fields are filled, the terms accepted and the phone number meets
    /// the contact type's rule (UIFeature.PhoneRequirement; Inform checks its characters or mask).
    /// Next saves the fields in RegistrationInfo, hands the problem to App and goes to step 2.
    /// </summary>
    public class InformVM : ViewModelBase
    {
        private MainWindowVM _mainWindow;
        private RelayCommand _nextCommand;
        private bool _phoneNumberIsValid;
        private bool _acceptTerms;
        private GeneralTransform _winZoomInverse;
        private double _inputFontSize;

        public InformVM(MainWindowVM mainWindow)
        {
            _mainWindow = mainWindow;
            RegistrationInfo info = RegistrationInfo.Instance;
            FirstName = info.FirstName;
            LastName = info.LastName;
            Email = info.Email;
            PhoneNumber = info.Phone;
            ProblemDescription = info.ProblemDescription;
            // A saved, non-blank phone counts as valid until it is set otherwise. An empty or
            // whitespace one starts invalid, which blocks Next only when the phone is Mandatory.
            _phoneNumberIsValid = !string.IsNullOrEmpty(StringFormat.SafeTrim(PhoneNumber));
        }

        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string Email { get; set; }
        public string PhoneNumber { get; set; }
        public string ProblemDescription { get; set; }

        public string PhoneNumberMask
        {
            get { return UIFeature.PhoneNumberMask; }
        }

        public Visibility PhoneNumberVisibility
        {
            // Shown for Mandatory and Optional. Any other requirement hides the field, and OnNext
            // then keeps the saved phone.
            get { return UIFeature.PhoneRequirement == PhoneRequirements.Mandatory || UIFeature.PhoneRequirement == PhoneRequirements.Optional ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool PhoneNumberIsValid
        {
            get { return _phoneNumberIsValid; }
            set { _phoneNumberIsValid = value; OnPropertyChanged("PhoneNumberIsValid"); }
        }

        /// <summary>
        /// The terms of the contact; accepting them also allows the usage report.
        /// </summary>
        public bool AcceptTerms
        {
            get { return _acceptTerms; }
            // The report flag follows every change, so unticking clears it again.
            set { _acceptTerms = value; IISReport.AcceptTermsAndConditions = value; OnPropertyChanged("AcceptTerms"); }
        }

        public GeneralTransform WinZoomInverse
        {
            get { return _winZoomInverse; }
            set { _winZoomInverse = value; OnPropertyChanged("WinZoomInverse"); }
        }

        public double InputFontSize
        {
            get { return _inputFontSize; }
            set { _inputFontSize = value; OnPropertyChanged("InputFontSize"); }
        }

        public ICommand NextCommand
        {
            get
            {
                // Built on first read and reused afterwards.
                if (_nextCommand == null)
                    _nextCommand = new RelayCommand(param => OnNext());
                return _nextCommand;
            }
        }

        private bool CanGoNext()
        {
            bool filled = !string.IsNullOrEmpty(StringFormat.SafeTrim(FirstName)) && !string.IsNullOrEmpty(StringFormat.SafeTrim(LastName)) &&
                !string.IsNullOrEmpty(StringFormat.SafeTrim(Email)) && !string.IsNullOrEmpty(StringFormat.SafeTrim(ProblemDescription));
            // The phone only gates Next when it is Mandatory. With Optional, an invalid phone
            // still passes if the four fields are non-blank and the terms are accepted.
            return filled && AcceptTerms && (UIFeature.PhoneRequirement != PhoneRequirements.Mandatory || PhoneNumberIsValid);
        }

        private void OnNext()
        {
            // Checked again here so an incomplete form is never saved; it returns without any
            // message and the page stays.
            if (!CanGoNext())
            {
                return;
            }
            RegistrationInfo info = RegistrationInfo.Instance;
            info.FirstName = StringFormat.SafeTrim(FirstName);
            info.LastName = StringFormat.SafeTrim(LastName);
            info.Email = StringFormat.SafeTrim(Email);
            // A hidden phone field leaves the stored phone untouched instead of saving what was
            // loaded into it.
            info.Phone = PhoneNumberVisibility == Visibility.Visible ? StringFormat.SafeTrim(PhoneNumber) : info.Phone;
            info.ProblemDescription = StringFormat.SafeTrim(ProblemDescription);
            // Saved before moving on, and App gets the trimmed problem, not the raw text.
            info.Save();
            (Application.Current as App).ProblemDescription = info.ProblemDescription;
            _mainWindow.Next(ContactPageID.STEP_2);
        }
    }
}
