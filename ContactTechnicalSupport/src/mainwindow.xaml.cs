using ContactTechnicalSupport.Model;
using IXVEVO.SupportFramework.Common.AppProperties;
using IXVEVO.SupportFramework.UI.Controls;
using System.Windows;
using System.Speech.Recognition;

namespace ContactTechnicalSupport
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();


            // Call contact windows get a fixed height of 392; the others start at 540 and can
            // shrink to 500.
            if (ContactTechnicalSupport.Model.UIFeature.CTSType == CTSTypes.Call)
              {
                  this.MinHeight = 392;
                  this.Height = 392;
                  this.MaxHeight = 392;
              }
            else
              {
                  this.Height = 540;
                  this.MinHeight = 500;
              }


//we just need the first line to initialize the window. HPSF will take care of the rest.
			MainResourceWindow.InitializeWindow(this);

// on some PCs, the voices are not installed even though SA thinks they are
            if (SupportAssistantCommon.IsSpeechRecognitionRunning)
            {
                // Creating a recognizer makes Windows start shared speech recognition; the object
                // is never used afterwards.
                SpeechRecognizer speechtest = new SpeechRecognizer();  
            }
        }

        /// <summary>
        /// For the Call type, MaxHeight must be lifted when maximized, otherwise the fixed 392
        /// limit keeps the window short.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
           if (ContactTechnicalSupport.Model.UIFeature.CTSType == CTSTypes.Call)
            {
                if(WindowState == WindowState.Maximized)
                {
                    this.MaxHeight = SystemParameters.PrimaryScreenHeight;
                }
                else if(WindowState == WindowState.Normal)
                {
                    // Restores the fixed Call height cap when the window returns to normal size.
                    this.MaxHeight = 392;
                }
            }
        }
    }
}
