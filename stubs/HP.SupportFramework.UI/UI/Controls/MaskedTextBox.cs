// Stand-in for the support framework's MaskedTextBox: a text box whose text must follow a mask, in
// which "i" stands for a digit and every other character for itself ("(iii) iii-iiii").
using System.Windows;
using System.Windows.Controls;

namespace IXVEVO.SupportFramework.UI.Controls
{
    public class MaskedTextBox : TextBox
    {
        public static readonly DependencyProperty MaskProperty = DependencyProperty.Register("Mask", typeof(string), typeof(MaskedTextBox));

        public string Mask { get { return (string)GetValue(MaskProperty); } set { SetValue(MaskProperty, value); } }

        /// <summary>
        /// True when there is no mask or the text fills it exactly.
        /// </summary>
        public bool IsTextValid()
        {
            string mask = Mask;
            if (string.IsNullOrEmpty(mask))
            {
                return true;
            }
            if (Text.Length != mask.Length)
            {
                return false;
            }
            for (int i = 0; i < mask.Length; i++)
            {
                if (mask[i] == 'i' ? !char.IsDigit(Text[i]) : Text[i] != mask[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
