using System.Windows.Controls;

namespace BririDex.Views.Controls
{
    /// <summary>
    /// CustomerFeedback control class.
    /// </summary>
    public partial class CustomerFeedback : UserControl
    {
        /// <summary>
        /// main constructor
        /// </summary>
        public CustomerFeedback()
        {
            // InitializeComponent loads the XAML, so it must run before any named element is used.
            InitializeComponent();
        }
    }
}
