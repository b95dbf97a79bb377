using System;
using IXVEVO.SupportFramework.UI.Controls;
using IXVEVO.SupportFramework.Common.AppProperties;
using ContactTechnicalSupport.Model;
using ContactTechnicalSupport.ViewModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace ContactTechnicalSupport.Controls
{
    // ************************************************************************
    //
    //  ClassName: Inform
    //
    //  Purpose:
    //          Inform ~ User control loaded by MainWindow.xaml.
    //                   ask user information",chat id" prepare for chat.
    //
    // ************************************************************************
    public partial class Inform : UserControl
    {
        /// <summary>
        /// Default length limits; the constructor lowers them for the listed languages.
        /// </summary>
        private int m_firstNameLimit = 40;
        private int m_lastNameLimit = 80;
        private int m_descriptionLimit = 200;

        /// <summary>
        /// Constructor.
        /// </summary>
        public Inform()
            : base()
        {
            // initalize GUI.
            InitializeComponent();

            // for CJK, set first and last name limitation.
            string uiLanguage = SupportAssistantCommon.UILanguage.ToLowerInvariant();
            // Shorter limits for Chinese, Japanese, Thai and Korean UI languages: 20, 30 and 150
            // characters.
            if (uiLanguage == "zh-cn" ||
                uiLanguage == "zh-tw" ||
                uiLanguage == "zh-hk" ||
                uiLanguage == "ja-jp" ||
                uiLanguage == "th-th" ||
                uiLanguage == "ko-kr")
            {
                this.m_firstNameLimit = 20;
                this.m_lastNameLimit = 30;
                this.m_descriptionLimit = 150;
            }
        }

        /// <summary>
        /// Limit phone number input.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBoxItem_TextChanged_PhoneNumber(object sender, TextChangedEventArgs e)
        {
            // ignore if the phone number textbox is disable.
            PhoneRequirements phoneRequirement = UIFeature.PhoneRequirement;
            // Filtering and validation run only when a phone number is required.
            if (phoneRequirement == PhoneRequirements.NotPresent ||
                phoneRequirement == PhoneRequirements.Optional)
            {
                return;
            }

            // get view modle.
            InformVM viewModel = this.DataContext as InformVM;

            // for NGA.
            if (!string.IsNullOrEmpty(UIFeature.PhoneNumberMask))
            {
                // With a mask set, the MaskedTextBox checks the text itself and the character
                // filter below is skipped.
                if (viewModel != null)
                {
                    viewModel.PhoneNumberIsValid = this.PhoneNumberInput.IsTextValid();
                }
                return;
            }

            TextBox textBox = sender as TextBox;

            TextChange[] arr = new TextChange[e.Changes.Count];
            e.Changes.CopyTo(arr, 0);
            // Only the first change is examined. Typing or pasting is assumed to produce a single
            // change.
            int offset = arr[0].Offset;
            int addedLength = arr[0].AddedLength;

            // check if the input phone number legal.
            if (addedLength > 0)
            {
                bool isPhone = true;
                // Takes only the added text; a single bad character rejects the whole insertion.
                string newText = textBox.Text.Substring(offset, addedLength);
                foreach (char number in newText)
                {
                    if (!Char.IsNumber(number) &&
                        number != '+' && number != '-' &&
                        number != '(' && number != ')' &&
                        number != ' ')
                    {
                        isPhone = false;
                        break;
                    }
                }

                if (!isPhone)
                {
                    // Setting Text here raises TextChanged again. That second pass finds no new
                    // characters to reject.
                    textBox.Text = textBox.Text.Remove(offset, addedLength);
                    textBox.Select(offset, 0);
                }
            }

            // notify view mode, phone number has changed, if current textbox is enable.
            if (viewModel != null)
            {
                string text = textBox.Text.Trim();
                // Only a non-empty value is checked; the format is not validated.
                viewModel.PhoneNumberIsValid = !string.IsNullOrEmpty(text);
            }

            // Fix defect 40451 -Use Case 4 (SR5 L1 Voice Task)
            // SMO regular expression will remove space at the end of the string, then phone number format is not correct.
            // Need to update binding source.
            BindingExpression bindingExpression = (sender as MaskedTextBox).GetBindingExpression(TextBox.TextProperty);
            if (null != bindingExpression)
            {
                bindingExpression.UpdateSource();
            }
        }

        /// <summary>
        /// Limit last name input.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBoxItem_TextChanged_LastName(object sender, TextChangedEventArgs e)
        {
            // The limit is applied before the source is updated, so the bound value never exceeds
            // it.
            LimitTextBoxInput(sender, e, m_lastNameLimit);

            // update binding source - fix defect 32098.
            BindingExpression bindingExpression = (sender as TextBoxLight).GetBindingExpression(TextBox.TextProperty);
            bindingExpression.UpdateSource();
        }

        /// <summary>
        /// Limit first name input.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBoxItem_TextChanged_FirstName(object sender, TextChangedEventArgs e)
        {
            LimitTextBoxInput(sender, e, m_firstNameLimit);

            // update binding source - fix defect 32098.
            BindingExpression bindingExpression = (sender as TextBoxLight).GetBindingExpression(TextBox.TextProperty);
            bindingExpression.UpdateSource();
        }

        /// <summary>
        /// Limit email input.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextBoxItem_TextChanged_Email(object sender, TextChangedEventArgs e)
        {
            // Email uses a fixed limit of 80 in every language.
            LimitTextBoxInput(sender, e, 80);

            // update binding source - fix defect 32098.
            BindingExpression bindingExpression = (sender as TextBoxLight).GetBindingExpression(TextBox.TextProperty);
            bindingExpression.UpdateSource();
        }

        /// <summary>
        /// Limit textbox input.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <param name="lenLimitation"></param>
        private void LimitTextBoxInput(object sender, TextChangedEventArgs e, int lenLimitation)
        {
            TextBox tb = sender as TextBox;
            // The length equal to the limit is allowed; only longer text is cut.
            if (tb.Text.Length <= lenLimitation)
            {
                return;
            }

            // Cuts off everything past the limit, wherever the text was inserted. Reassigning Text
            // triggers this handler again, and that pass returns early.
            tb.Text = tb.Text.Remove(lenLimitation);
            TextChange[] arr = new TextChange[e.Changes.Count];
            e.Changes.CopyTo(arr, 0);
            int offset = arr[0].Offset;
            int addedLength = arr[0].AddedLength;
            if (addedLength > 0)
            {
                // Puts the caret just after the inserted text, clamped to the limit. Example:
                // limit 40, insert 5 characters at 38 gives a caret at 40.
                int caret = (offset + addedLength) > lenLimitation ? lenLimitation : offset + addedLength;
                tb.Select(caret, 0);
            }
        }

        // v7.0.2.0 for NGA.
        /// <summary>
        /// Limit description input.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void TextArea_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Limits the description to 200 characters, or 150 for the CJK and Thai languages.
            LimitTextBoxInput(sender, e, m_descriptionLimit);

            // update binding source - fix defect 32098.
            BindingExpression bindingExpression = (sender as TextBoxLight).GetBindingExpression(TextBox.TextProperty);
            bindingExpression.UpdateSource();
        }
    }
}
