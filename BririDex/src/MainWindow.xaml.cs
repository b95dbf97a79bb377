/*
 * Hosts the feedback UI in one of two modes, chosen by the Report.IsPromptedFeedback flag that App
 * sets during startup. A normal run shows a sized window whose content binds to
 * CustomerFeedbackVM. A prompted run starts hidden and off the taskbar, and hosts a
 * WebBrowserWindow bound to this window for zoom, close and title. Closing by command, Escape or
 * Alt+F4 either lets the browser view prepare its report or flags the report for
 * App.Application_Exit, then shuts the application down.
 */
using System;
using System.ComponentModel;
using System.Windows;
using BririDex.Views;
using BririDex.Model;
using System.Windows.Input;
using mshtml;
using Microsoft.Win32;
using System.Management;
using System.Windows.Forms;
using System.Windows.Threading;
using IXVEVO.SupportFramework.HPSFReporting;
using IXVEVO.SupportFramework.Localization;
using IXVEVO.SupportFramework.Common.AppProperties;
using IXVEVO.SupportFramework.Common.SystemInformation;
using IXVEVO.SupportFramework.UI.Controls;
using IXVEVO.SupportFramework.UI.ViewModel;
using System.Net.NetworkInformation;

namespace BririDex
{
    /// <summary>
    /// Main window of the customer feedback application. Provides browser window and close feedback application functionality.
    /// </summary>
    public partial class MainWindow : Window, INotifyPropertyChanged
    {
        #region Data Members

        public WebBrowserWindow browserWindow;
        /// <summary>
        /// Zoom percent of the page at the baseline ZoomViewer value of 0.85; 0 means not yet
        /// measured, and it is measured once, on the first zoom change.
        /// </summary>
        private int _originalZoom = 0;
        #endregion//Data Members
        private RelayCommand _closeCommand;
        private string _resourceTitle;

        #region Constructors

        public MainWindow()
        {
            // Visibility, taskbar and minimum sizes are set before the XAML content is loaded by
            // InitializeComponent.
            if (Report.IsPromptedFeedback)
            {
                this.Visibility = System.Windows.Visibility.Hidden;
                base.ShowInTaskbar = false;
            }
            else
            {
                this.MinHeight = 350;
                this.MinWidth = 500;
            }
           InitializeComponent();
           // resourceWindow is a named element from the XAML, so it exists only after
           // InitializeComponent.
           resourceWindow.InitializeWindow(this);
           if (SupportAssistantCommon.IsBidirectionalLanguage)
           {
               this.FlowDirection = System.Windows.FlowDirection.RightToLeft;
           }
            if (!Report.IsPromptedFeedback)
            {
                Height = 560;
                Width = 690;
                // The frame binds to the window's view model, the form to the feedback's.
                resourceWindow.DataContext = new MainWindowVM();
                SetFeedbackType();
            }
            else
            {
                // The browser view is created only when a network is available; if not,
                // browserWindow stays null, and closing follows the non-browser path.
                if (NetworkInterface.GetIsNetworkAvailable())
                {
                    try
                    {
                        browserWindow = new WebBrowserWindow(resourceWindow.MainContentControl);
                        // Binding the window to itself exposes ZoomViewer, CloseApp and
                        // ResourceTitle to the XAML; if creating the browser view throws, the
                        // window falls back to the path without it.
                        this.DataContext = this;
                    }
                    catch
                    {
                        browserWindow = null;
                    }
                }

            }

        }

        public void ShowWindowAsActive(bool thankYouPage = false)
        {
            resourceWindow.ActiveWindow();
            // At the baseline 0.85 nothing is sent; any other value is reapplied to the content
            // now shown.
            if (thankYouPage && this.ZoomViewer != 0.85)
            {
                this.ZoomValueChanged(this.ZoomViewer);
            }
        }
        #endregion

        #region ZoomViewer

        /// <summary>
        /// 0.85 is the baseline that ZoomValueChanged maps to the page's original zoom.
        /// </summary>
        private double _zoomValue = 0.85;
        public double ZoomViewer
        {
            get
            {
                return _zoomValue;
            }
            set
            {
                // Setting the same value does nothing; a new value first notifies bindings and
                // then pushes the zoom to the browser.
                if (value != _zoomValue) { _zoomValue = value; OnPropertyChanged("ZoomViewer"); ZoomValueChanged(_zoomValue); }
            }
        }
        #endregion


		#region CloseCommand

		/// <summary>
		/// This command responsible for closing the application.
		/// </summary>
		public RelayCommand CloseApp
		{
			get
			{
				if (_closeCommand == null)
				{
					// Created once and reused; the command parameter is ignored.
					_closeCommand = new RelayCommand(param => this.OnCloseApp());
				}

				return _closeCommand;
			}
		}

		/// <summary>
		/// Called whewn the CloseApp command is executed
		/// </summary>
		private void OnCloseApp()
        {

			// With a browser view, the view prepares the report itself. Without one, the report is
			// flagged only when the opt-in value is exactly "1", and App.Application_Exit posts
			// it.
			if (browserWindow != null)
			{
				browserWindow.PreSendReport();
			}
            else if (HPSFReporting.CIPOptin == "1")
            {
                Report.SubmitClicked = false;
                Report.NeedToSendReport = true;
            }

			// Shut down the application
			System.Windows.Application.Current.Shutdown();
		}

        #endregion

        #region Methods

        /// <summary>
        /// Change the Zoomed in and out size
        /// </summary>
        private void ZoomValueChanged(double newValue)
        {
 
            // Returns quietly while there is no browser view or no loaded document, leaving the
            // requested value stored but not applied.
            if(browserWindow == null || browserWindow.WebBrowser == null || browserWindow.WebBrowser.Document == null) {
                return;
            }

            if (_originalZoom == 0)
            {
                try
                {
                    IHTMLWindow2 window = (IHTMLWindow2)browserWindow.WebBrowser.Document.Window.DomWindow;
                    IHTMLScreen2 screen = (IHTMLScreen2)window.screen;
                    // Screen DPI relative to 96 gives the starting percent, e.g. 144 DPI gives 144
                    // * 100 / 96 = 150; if the DOM cannot be read, 100 is assumed.
                    _originalZoom = screen.deviceXDPI * 100 / 96;
                }
                catch
                {
                    _originalZoom = 100;
                }
            }

            // Scales the percent so the baseline maps to _originalZoom, truncated to int; e.g.
            // with _originalZoom 125 and newValue 1.0, 1.0 * 125 / 0.85 = 147.06 gives 147.
            object uniformZoom = (int)(newValue *  _originalZoom / 0.85);
            try
            {
                IWebBrowser2 browser = (IWebBrowser2)browserWindow.WebBrowser.ActiveXInstance;
                // The boxed int is passed by ref as the command input, and IntPtr.Zero requests no
                // output.
                browser.ExecWB(OLECMDID.OLECMDID_OPTICAL_ZOOM, OLECMDEXECOPT.OLECMDEXECOPT_DONTPROMPTUSER, ref uniformZoom, IntPtr.Zero);
            }
            catch
            {
                // Resets the zoom and tells the bound control, so it no longer shows the rejected
                // value.
                _zoomValue = 0.85;
                OnPropertyChanged("ZoomViewer");
            }

        }
        #endregion

        #region Other Functions

        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Escape is read from the keyboard state, while Alt+F4 arrives as Key.System with F4
            // in SystemKey, which is why that field is checked.
            if(Keyboard.IsKeyDown(Key.Escape) || (Keyboard.Modifiers == ModifierKeys.Alt && e.SystemKey == Key.F4))
            {
                OnCloseApp();
            }
        }
        protected override void OnClosing(CancelEventArgs e)
        {
           // Skips the report step if another handler has already cancelled the close.
           if(!e.Cancel && browserWindow != null)
           {
               browserWindow.PreSendReport();
           }

           base.OnClosing(e);
        }
        private void SetFeedbackType()
        {
            // Reads the feedback type that App decoded from the command line, so this must run
            // after Application_Startup.
            DataContext = new CustomerFeedbackVM() { FeedbackType2 = ((App)System.Windows.Application.Current)._cfFeedbackType2 };
        }
        #endregion

        public event PropertyChangedEventHandler PropertyChanged;
        public string ResourceTitle
        {
            get
            {
                // Translated lazily on first read; a value assigned through the setter replaces it
                // and notifies bindings.
                if (_resourceTitle == null)
                {
                    _resourceTitle = Translations.Instance.GetTranslationFromKey("FDK_Title");
                }
                return _resourceTitle;
            }
            set
            {
                _resourceTitle = value;
                OnPropertyChanged("ResourceTitle");
            }
        }
        protected void OnPropertyChanged(string propertyName)
        {
            // Copying the delegate first means a handler removed on another thread between the
            // check and the call cannot cause a null invoke.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
