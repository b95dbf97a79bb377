using System.Windows;
using System.Windows.Controls;

namespace ContactTechnicalSupport.Controls
{
    /// <summary>
    /// Interaction logic for Transfer.xaml
    /// </summary>
    public partial class Transfer : UserControl
    {
        /// <summary>
        /// Loads the controls declared in Transfer.xaml; the control has no other logic.
        /// </summary>
        public Transfer()
        {
            this.InitializeComponent();
        }
    }
}
