// Stand-in for the support framework's Navigator: tells the main window's view model which page and
// which overlay to show. Each event passes the new value as its sender.
using System;
using System.Windows.Controls;

namespace IXVEVO.SupportFramework.UI.Navigation
{
    public static class Navigator
    {
        /// <summary>Sender: the UserControl to show as the page.</summary>
        public static event EventHandler NavigationUpdated;

        /// <summary>Sender: the overlay's visibility, a boxed bool.</summary>
        public static event EventHandler OverlayVisibilityChanged;

        /// <summary>Sender: the UserControl to show in the overlay.</summary>
        public static event EventHandler OverlayContentChanged;

        public static void SetOverlayVisibility(bool visible)
        {
            EventHandler handler = OverlayVisibilityChanged;
            if (handler != null)
            {
                handler(visible, EventArgs.Empty);
            }
        }

        public static void SetOverlayContent(UserControl control)
        {
            EventHandler handler = OverlayContentChanged;
            if (handler != null)
            {
                handler(control, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Shows the control as the page; isHome marks the start page (the stand-in keeps no
        /// history, so it changes nothing).
        /// </summary>
        public static void NavigateToUserControl(UserControl control, bool isHome)
        {
            EventHandler handler = NavigationUpdated;
            if (handler != null)
            {
                handler(control, EventArgs.Empty);
            }
        }
    }
}
