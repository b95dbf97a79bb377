using System.Windows.Controls;

namespace ContactTechnicalSupport.Controls
{
    /// <summary>
    /// The overlay shown outside the support's working hours (OutsideWorkingHoursVM).
    /// </summary>
    public partial class OutsideWorkingHours : UserControl
    {
        public OutsideWorkingHours()
        {
            this.InitializeComponent();
        }
    }
}
