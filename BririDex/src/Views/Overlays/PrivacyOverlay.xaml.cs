using System.Windows.Controls;

namespace BririDex.Views.Overlays
{
    /// <summary>
    /// PrivacyOverlay overaly privaycy page class
    /// </summary>
    public partial class PrivacyOverlay : UserControl
    {
        /// <summary>
        /// PrivacyOverlay contructor
        /// </summary>
        public PrivacyOverlay()
        {
            // InitializeComponent loads the overlay XAML, so it must run before any named element
            // is used.
            InitializeComponent();
        }
    }
}
