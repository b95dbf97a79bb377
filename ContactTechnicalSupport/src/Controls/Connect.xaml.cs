namespace ContactTechnicalSupport.Controls
{
    using System.Windows;
    using System.Windows.Controls;
    using ContactTechnicalSupport.Model;

    /// <summary>
    /// Connect - User control.
    /// </summary>
    public partial class Connect : UserControl
    {
        #region Constructor/Destructor

        /// <summary>
        /// Initializes a new instance of the Connect class.
        /// </summary>
        public Connect()
            : base()
        {
            // Builds the control from its XAML.
            this.InitializeComponent();
        }
        #endregion
    }
}
