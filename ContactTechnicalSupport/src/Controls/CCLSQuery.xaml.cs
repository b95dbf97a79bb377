using System.Windows.Controls;

namespace ContactTechnicalSupport.Controls
{
    /// <summary>
    /// The page shown while the CCLS service is asked for the working hours (CCLSQueryVM).
    /// </summary>
    public partial class CCLSQuery : UserControl
    {
        public CCLSQuery()
        {
            this.InitializeComponent();
        }
    }
}
