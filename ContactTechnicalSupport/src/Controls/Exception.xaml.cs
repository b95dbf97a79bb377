namespace ContactTechnicalSupport.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using ContactTechnicalSupport.Model;

    /// <summary>
    /// Exception - User control.
    /// </summary>
    public partial class Exception : UserControl
    {
        #region Constructor/Destructor

        /// <summary>
        /// Initializes a new instance of the Exception class.
        /// </summary>
        public Exception()
            : base()
        {
            // Builds the control from its XAML.
            this.InitializeComponent();
        }
        #endregion
    }
}
