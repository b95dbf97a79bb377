// Stand-in for the support framework's MessageBox: a message box that runs the caller's action for
// the button the user chose (the framework's own box also carries the given button texts; the
// system box shown here keeps its own).
using System;
using System.Windows;

namespace IXVEVO.SupportFramework.UI.Utilities
{
    public static class MessageBox
    {
        public static void Show(string text, string caption, MessageBoxButton buttons, MessageBoxImage image,
            Action<object> okAction, Action<object> yesAction, Action<object> noAction, Action<object> cancelAction,
            string okText, string yesText, string noText, string cancelText)
        {
            MessageBoxResult result = System.Windows.MessageBox.Show(text, caption, buttons, image);
            Action<object> action = result == MessageBoxResult.OK ? okAction
                : result == MessageBoxResult.Yes ? yesAction
                : result == MessageBoxResult.No ? noAction
                : cancelAction;
            if (action != null)
            {
                action(null);
            }
        }
    }
}
