/*
 * Hosts a window holding two embedded Windows Forms browsers: one shows a survey page, and the
 * other preloads its closing page, both from URLs built from the configured base URL, the UI
 * language and template file names. A background thread loads the spec, then starts both
 * navigations on the dispatcher. A five-second timer ends the process unless the survey document
 * has finished loading and set ShowGARBENO under instanceLock. Radio clicks gate the submit
 * button, a 500 ms timer refreshes character counters, and submit hands a query string to Report
 * and swaps to the closing page, while Win32 MoveWindow keeps this window over the placement
 * target.
 */
namespace BririDex.Views {
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Linq;
    using System.Web;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Threading;
    using PresentationPoint=System.Windows.Point;
    using PresentationUIElement=System.Windows.UIElement;
    using System.Timers;
    using System.Threading;

    using BririDex.Model;
    using IXVEVO.SupportFramework.Common.AppProperties;
    using IXVEVO.SupportFramework.Localization;
    using System.Drawing;
    using System.Windows.Forms;
    using IXVEVO.SupportFramework.Common.Utilities;


    public partial class WebBrowserWindow : Window, INotifyPropertyChanged 
    {
        /// <summary>
        /// The window containing the placement target, cast to MainWindow; it is resized, centered,
        /// shown and activated by the methods below.
        /// </summary>
        private MainWindow _owner;
        private System.Windows.FrameworkElement _placementTarget;
        /// <summary>
        /// Content scale of the owner, read from its resource window once it is visible;
        /// OnSizeLocationChanged reads ScaleY and treats null as 1.
        /// </summary>
        private ScaleTransform winScaleTransform;

        /// <summary>
        /// Set by LoadHtml before it starts any navigation, so handlers driven by those navigations
        /// find it populated.
        /// </summary>
        private static CFNPSSpecs _CFConfig = null;
        /// <summary>
        /// Set when AdjustWidthHeight recenters the owner; the next size or location change then
        /// re-runs the sizing once, without moving the window.
        /// </summary>
        bool reResize = false;

        /// <summary>
        /// Document that sizing, counters and query building read; it is the survey document until
        /// submit, then the closing-page document.
        /// </summary>
        HtmlDocument currentDoc;
        HtmlDocument currentDocThankYou;
        HtmlElement submitButton;
        System.Windows.Forms.Timer watchTimer;
        /// <summary>
        /// Selects which browser the WebBrowser property returns and the border padding in
        /// AdjustWidthHeight; only submit sets it true.
        /// </summary>
        bool isThankYouPage = false;
        /// <summary>
        /// Guards ShowGARBENO between the thread-pool timer callback and the UI thread's
        /// DocumentCompleted handler.
        /// </summary>
        object instanceLock = new object();
        // Used to control that we show the garbeno UI window
        bool ShowGARBENO = false;
        System.Timers.Timer jobTimer;

        /// <summary>
        /// Returns the embedded browser for the current stage: survey before submit, closing page
        /// after.
        /// </summary>
        public WebBrowser WebBrowser
        {
            get
            {
                if (!isThankYouPage)
                    return wbMain;
                else
                    return wbMainThankYou;
            }
        }
        /// <summary>
        /// Starts the timeout before anything else, so a load that fails or hangs still ends the
        /// process within five seconds. It then wires both browsers to the same navigation filter
        /// and shows the window once the owner is visible.
        /// </summary>
        public WebBrowserWindow(FrameworkElement placementTarget)
            : base()
        {
            // start a timer here, the timeout value is 5 seconds, if time elapsed, or GARBENO still no ready to show UI, GARBENO --need to exit automatically
            jobTimer = new System.Timers.Timer(5000);
            jobTimer.Elapsed += new ElapsedEventHandler(jobTimer_Elapsed);
            jobTimer.Start();

            this.Height = 0;
            this.Width = 0;
            // Initialize the UI component
            InitializeComponent();

            _placementTarget = placementTarget;
            var win = Window.GetWindow(placementTarget);
            _owner = win as MainWindow;
            // Any move of the owner or resize of the target re-runs placement, so this window
            // tracks the target.
            win.LocationChanged += (sender, args) => this.OnSizeLocationChanged();
            _placementTarget.SizeChanged += (sender, args) => this.OnSizeLocationChanged();
            wbMain.Navigating += new WebBrowserNavigatingEventHandler(wbMain_Navigating);
            wbMain.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(wbMain_DocumentCompleted);
            wbMain.IsWebBrowserContextMenuEnabled = false;
            wbMain.AllowWebBrowserDrop = false;

            wbMainThankYou.Navigating += new WebBrowserNavigatingEventHandler(wbMain_Navigating);
            wbMainThankYou.DocumentCompleted += new WebBrowserDocumentCompletedEventHandler(wbMainThankYou_DocumentCompleted);
            wbMainThankYou.IsWebBrowserContextMenuEnabled = false;
            wbMainThankYou.AllowWebBrowserDrop = false;

            if (win.IsVisible)
            {
                winScaleTransform = (ScaleTransform)_owner.resourceWindow.FindName("ContentScaleTransform");
                this.Owner = win;
                this.Show();
            }
            else
            {
                // Showing is deferred until the owner becomes visible; the handler stays attached,
                // so the same steps repeat on each later change to visible, and exceptions inside
                // it are swallowed.
                win.IsVisibleChanged += (sender, args) =>
                    {
                        try
                        {
                            if (win.IsVisible)
                            {
                                winScaleTransform = (ScaleTransform)_owner.resourceWindow.FindName("ContentScaleTransform");
                                this.Owner = win;
                                this.Show();
                                this._owner.ShowWindowAsActive(false);
                            }
                        }
                        catch
                        {
                        }
                    };
            }
            // Lets bindings resolve against IsThankYouVisible and IsWebBrowserVisible on this
            // window.
            this.DataContext = this;

            // Spec loading runs off the UI thread; IsBackground lets the process end without
            // waiting for it.
            Thread t = new Thread(new ThreadStart(LoadHtml));
            t.IsBackground = true;
            t.Start();

        }
        // Exit the GARBENO application automatically if time out.
        private void jobTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The timer auto-resets, so it fires every five seconds until disposed. The first
            // firing either ends the process because the survey has not completed loading, or
            // disposes the timer.
            lock (instanceLock)
            {

                if (!ShowGARBENO)
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Timeout, GARBENO exit now");
                    if (DebugLog.IsDebug) DebugLog.Flush(true);
                    Environment.Exit(0);
                }
                else
                {
                    // Exceute this operation just once here
                    if (jobTimer != null)
                    {
                        jobTimer.Dispose();
                        jobTimer = null;
                    }
                }
            }
        }
        /// <summary>
        /// Cancels any navigation whose absolute URI does not contain the base URL as a substring;
        /// a null URL is allowed through.
        /// </summary>
        void wbMain_Navigating(object sender, WebBrowserNavigatingEventArgs e)
        {
            if(e.Url != null && !e.Url.AbsoluteUri.Contains(ServerUtil.CFBaseURL))
                e.Cancel = true;
        }
        
        // Get the doc width and height, and set window properties
        private void AdjustWidthHeight(bool setLocation = true)
        {

            try
            {
                // Padding added below the content: 10 on the closing page, 20 on the survey.
                double borderAdditionalHeight = isThankYouPage ? 10 : 20;
                // Needed height is the content height, plus the owner's chrome (owner height minus
                // this window's height), plus padding. For example, content 500, owner 600, this
                // 450 and survey padding 20 give 500 + 150 + 20 = 670.
                double height = currentDoc.Body.ScrollRectangle.Height + (_owner.Height - this.Height) + borderAdditionalHeight;
                // Width comes from the template, not from the document.
                double width = _CFConfig.CurrentTemplate.Width;
                double maxWidth = System.Windows.SystemParameters.WorkArea.Width;
                double maxHeight = System.Windows.SystemParameters.WorkArea.Height;
                // Both sizes are clamped to the work area, so a 1400-wide template on a 1366-wide
                // work area becomes 1366.
                if (width > maxWidth)
                    width = maxWidth;
                if (height > maxHeight)
                    height = maxHeight;

                if(setLocation)
                    reResize = true;

                _owner.Height = height;
                _owner.Width = width;

                // scroll=auto lets the body scroll when the clamped height cuts off content.
                currentDoc.Body.SetAttribute("scroll", "auto");

                // set window posistion
                if (setLocation)
                {
                    var mw = PresentationSource.FromVisual(_owner);
                    var screen = Screen.FromHandle(new WindowInteropHelper(this).Handle);
                    // Centers the owner on the screen holding this window. The working-area size
                    // is converted from device pixels to device-independent units through M11,
                    // halved, offset by the screen origin, and reduced by half the owner's actual
                    // size. At 150% scaling (M11 about 0.667), a 1920-pixel work area gives 640,
                    // minus half of a 690-wide owner, which is 295.
                    _owner.Left = screen.Bounds.X + screen.WorkingArea.Width * mw.CompositionTarget.TransformFromDevice.M11 / 2 - _owner.ActualWidth / 2;
                    _owner.Top = screen.Bounds.Y + screen.WorkingArea.Height * mw.CompositionTarget.TransformFromDevice.M11 / 2 - _owner.ActualHeight / 2;
                }
            }
            catch
            {

            }
        }
        /// <summary>
        /// Runs on the background thread. It ends the process when the spec is English-only and the
        /// UI language is not en-US (compared case-insensitively), or when LoadSpec returns false
        /// or anything throws.
        /// </summary>
        private void LoadHtml()
        {
            bool loadSpecSuccess = false;
            try
            {
                _CFConfig = new CFNPSSpecs();
                loadSpecSuccess =  _CFConfig.LoadSpec();
                if (_CFConfig.EnglishOnly && string.Compare(SupportAssistantCommon.UILanguage, "en-US", true) != 0)
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("English only, GARBENO exit now. Current UI language: " + SupportAssistantCommon.UILanguage);
                    if (DebugLog.IsDebug) DebugLog.Flush(true);
                    Environment.Exit(0);
                }
                if (loadSpecSuccess)
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Load spec xml without error");

                    // Invoke blocks this thread until the UI thread has shown the owner and
                    // started both navigations.
                    this.Dispatcher.Invoke(new Action(() =>
                    {
                        // The GARBENO UI window will be actived after navigated to the actual GARBENO page(See wbMain_DocumentCompleted)
                        _owner.Visibility = Visibility.Visible;

                        // Each URL is the base URL, then the UI language, then '/', then the
                        // template file. The closing page loads in parallel, so it is ready to
                        // swap in on submit.
                        wbMain.Navigate(ServerUtil.CFBaseURL + SupportAssistantCommon.UILanguage + "/" + _CFConfig.CurrentTemplate.FileName);
                        wbMainThankYou.Navigate(ServerUtil.CFBaseURL + SupportAssistantCommon.UILanguage + "/" + _CFConfig.CurrentTemplate.ClosurePage);
                    }));
                }
            }
            catch
            {
                loadSpecSuccess = false;
            }
            if (!loadSpecSuccess)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Fail to load GARBENO Spec, GARBENO exit now");
                if (DebugLog.IsDebug) DebugLog.Flush(true);
                Environment.Exit(0);
            }
        }
        public event PropertyChangedEventHandler PropertyChanged;
        //Display thank you text after submit the response
        private Visibility _thankYouVisible = Visibility.Collapsed;
        /// <summary>
        /// Visibility of the closing-page area; each set raises PropertyChanged so bindings update.
        /// </summary>
        public Visibility IsThankYouVisible
        {
            get { return _thankYouVisible; }
            set
            {
                _thankYouVisible = value;
                OnPropertyChanged("IsThankYouVisible");
            }
        }

        /// <summary>
        /// Starts at Visibility's default value, Visible, until submit collapses it.
        /// </summary>
        private Visibility _webBrowserVisible;
        public Visibility IsWebBrowserVisible
        {
            get { return _webBrowserVisible; }
            set
            {
                _webBrowserVisible = value;
                OnPropertyChanged("IsWebBrowserVisible");
            }
        }

        /// <summary>
        /// Prepares the survey page. Any failure ends the process, but the finally block still
        /// marks the UI as shown and sizes and centers the owner.
        /// </summary>
        void wbMain_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {
            try
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("Enter into wbMain_DocumentCompleted");


                wbMain.Focus();
                currentDoc = wbMain.Document;
                currentDoc.Body.Focus();
                currentDoc.Body.KeyDown += new HtmlElementEventHandler(Body_KeyDown);
                
                // Replacing InnerHtml recreates the body's child elements, so the children looked
                // up below come from the replaced markup.
                currentDoc.Body.InnerHtml = currentDoc.Body.InnerHtml.Replace("%appTitle%", Translations.Instance.GetTranslationFromKey("GLB_MainWindow_WindowTitle"));

                // A missing Privacy element is treated as an invalid page and ends the process.
                HtmlElement privacyButton = currentDoc.GetElementById("Privacy");
                if (privacyButton != null)
                {
                    privacyButton.Click += new HtmlElementEventHandler(privacyBtn_Click);
                }
                else
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("WbMain_DocumentCompleted: Invalid html page");
                    if (DebugLog.IsDebug) DebugLog.Flush(true);
                    Environment.Exit(0);
                }
                
                // Submit stays disabled until item_Click finds every required radio group
                // answered.
                submitButton = currentDoc.GetElementById(_CFConfig.CurrentTemplate.SubmitButtonId);
                submitButton.Enabled = false;
                submitButton.Click += new HtmlElementEventHandler(submitButton_Click);
                
                //loop radio input
                foreach (HtmlElement el in currentDoc.GetElementsByTagName("input"))
                {
                    // Hooks item_Click on each input whose name matches a radio group key.
                    foreach (string key in _CFConfig.CurrentTemplate.RadioGroups.Keys)
                    {
                        if (el.GetAttribute("name") == key)
                        {
                            el.Click += new HtmlElementEventHandler(item_Click);

                        }
                    }
                }

                // Runs only on the first completion, so a later DocumentCompleted starts no second
                // timer. Each counter label's text, holding %count%, is saved in an attribute so
                // every tick can refill it from the original.
                if (watchTimer == null)
                {
                    //for loop, do initial check for text area
                    foreach (string key in _CFConfig.CurrentTemplate.TextGroups.Keys)
                    {
                        HtmlElement counterLabel = currentDoc.GetElementById(_CFConfig.CurrentTemplate.TextGroups[key]);
                        counterLabel.SetAttribute("originalText", counterLabel.InnerText);
                    }
                    watchTimer = new System.Windows.Forms.Timer();
                    watchTimer.Interval = 500;
                    watchTimer.Tick+=new EventHandler(watchTimer_Tick);
                    watchTimer.Enabled = true;
                }
            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("WbMain_DocumentCompleted: " + ex.Message);
                if (DebugLog.IsDebug) DebugLog.Flush(true);
                Environment.Exit(0);
            }
            finally
            {
                // set flag to show GARBENO UI window
                
                lock (instanceLock)
                {

                    // With this flag set, jobTimer_Elapsed disposes the timer instead of ending
                    // the process.
                    ShowGARBENO = true;
                   
                }
                //show the window properly
                _owner.ShowInTaskbar = true;
                _owner.ShowWindowAsActive(false);

                // Base size applied before AdjustWidthHeight recomputes height from content and
                // width from the template, then recenters.
                _owner.Width = 690;
                _owner.Height = 400;
                // set some width and height for the GARBENO window, then calling adjusto work and height
                AdjustWidthHeight(true);
            }
        }
        /// <summary>
        /// Prepares the preloaded closing page like the survey page, without submit or radio
        /// wiring; any failure ends the process.
        /// </summary>
        void wbMainThankYou_DocumentCompleted(object sender, WebBrowserDocumentCompletedEventArgs e)
        {

            try
            {
                //thanks closing page
                currentDocThankYou = wbMainThankYou.Document;
                currentDocThankYou.Body.KeyDown += new HtmlElementEventHandler(Body_KeyDown);
                currentDocThankYou.Body.InnerHtml = currentDocThankYou.Body.InnerHtml.Replace("%appTitle%", Translations.Instance.GetTranslationFromKey("GLB_MainWindow_WindowTitle"));
                HtmlElement privacyButton = currentDocThankYou.GetElementById("Privacy");
                if (privacyButton != null)
                {
                    privacyButton.Click += new HtmlElementEventHandler(privacyBtn_Click);
                }
                else
                {
                    if (DebugLog.IsDebug) DebugLog.LogDebugMessage("wbMainThankYou_DocumentCompleted: Invalid html page");
                    if (DebugLog.IsDebug) DebugLog.Flush(true);
                    Environment.Exit(0);
                }
                //Remove footer on thank you page
                HtmlElementCollection paragraphs = currentDocThankYou.GetElementsByTagName("p");
                // Blanks the fourth p element (index 3); a page with fewer than four paragraphs
                // throws and ends the process through the catch.
                paragraphs[3].InnerText = "";

            }
            catch (Exception ex)
            {
                if (DebugLog.IsDebug) DebugLog.LogDebugMessage("wbMainThankYou_DocumentCompleted: " + ex.Message);
                if (DebugLog.IsDebug) DebugLog.Flush(true);
                Environment.Exit(0);
            }
        }

        private void privacyBtn_Click(object sender, HtmlElementEventArgs e)
        {
            // Passes a fixed key to SharedCommon.LaunchRedirector.
            SharedCommon.LaunchRedirector("hpprivacy");
        }
        /// <summary>
        /// Every 500 ms each counter label is rewritten from its saved text, with %count% replaced
        /// by FeedbackLimit minus the text area's current length; a limit of 500 with 120
        /// characters typed shows 380. Errors such as a non-numeric limit or a missing element are
        /// ignored until the next tick.
        /// </summary>
        private void watchTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                foreach (string keyTextGroup in _CFConfig.CurrentTemplate.TextGroups.Keys)
                {
                    HtmlElement textArea = currentDoc.GetElementById(keyTextGroup);
                    HtmlElement counterLabel = currentDoc.GetElementById(_CFConfig.CurrentTemplate.TextGroups[keyTextGroup]);
                    counterLabel.InnerText = counterLabel.GetAttribute("originalText").Replace("%count%", (int.Parse(_CFConfig.CurrentTemplate.FeedbackLimit) - textArea.GetAttribute("value").Length).ToString());
                }
            }
            catch
            {

            }

        }
        /// <summary>
        /// F5 is suppressed inside the page. Escape or Alt+F4 pressed inside the page flags a
        /// pending report when needed and closes the owner, the same as Window_PreviewKeyDown.
        /// </summary>
        private void Body_KeyDown(object sender, HtmlElementEventArgs e)
        {
            // Disable refresh
            if (e.KeyPressedCode == (int)Keys.F5)
                e.ReturnValue = false;

            if (Keyboard.IsKeyDown(Key.Escape) || (Keyboard.Modifiers == ModifierKeys.Alt && e.KeyPressedCode == (int)Keys.F4))
            {
                this.PreSendReport();
                Owner.Close();
            }
        }
        /// <summary>
        /// Builds '&amp;key=value' pairs. Each radio group adds its checked input's URL-encoded
        /// value, then each text group adds its text area's value. For example, q1 with 'Yes'
        /// checked and c1 holding 'ok go' gives &amp;q1=Yes&amp;c1=ok+go. An exception stops the
        /// loop and returns what was built so far.
        /// </summary>
        private string GetQueryString()
        {
            string queryStr = string.Empty;
            try
            {
                foreach (string keyRadioGroup in _CFConfig.CurrentTemplate.RadioGroups.Keys)
                {
                    foreach (HtmlElement el in currentDoc.GetElementsByTagName("input"))
                    {
                        if (el.GetAttribute("name") == keyRadioGroup && el.GetAttribute("checked") == "True")
                        {
                            //there are some selected radio button
                            queryStr += "&" + keyRadioGroup + "=" + HttpUtility.UrlEncode(el.GetAttribute("value")); 
                        }
                    }
                    // A group with no checked input still gets an empty entry.
                    if (!queryStr.Contains("&" + keyRadioGroup + "="))
                    {
                        //append it
                        queryStr += "&" + keyRadioGroup + "=";
                    }
                }
                foreach (string keyTextGroup in _CFConfig.CurrentTemplate.TextGroups.Keys)
                {
                    HtmlElement textArea = currentDoc.GetElementById(keyTextGroup);
                    queryStr += "&" + keyTextGroup + "=" + HttpUtility.UrlEncode(textArea.GetAttribute("value")); 
                }
            }
            catch
            {
            }
            return queryStr;
        }
        /// <summary>
        /// Re-evaluated on each radio click: a group whose RadioGroups value is false is required,
        /// and submit is enabled only when every required group has a checked input.
        /// </summary>
        private void item_Click(object sender, HtmlElementEventArgs e)
        {
            Dictionary<string, string> dicResult = getRadioValues();
            bool enableSubmit=true;
            foreach (string key in _CFConfig.CurrentTemplate.RadioGroups.Keys)
            {
                if (!_CFConfig.CurrentTemplate.RadioGroups[key])
                { 
                    //this is a required field
                    if (!dicResult.ContainsKey(key))
                    {
                        enableSubmit=false;
                        break;
                    }
                }
            }
            submitButton.Enabled = enableSubmit;
        }

        /// <summary>
        /// Stores the answers on Report, starts the asynchronous post, and swaps to the closing
        /// page. It toggles the bound visibilities, points currentDoc and the WebBrowser property
        /// at the preloaded document, then resizes without recentering.
        /// </summary>
        private void submitButton_Click(object sender, HtmlElementEventArgs e)
        {
            // With SubmitClicked true, PreSendReport does nothing on a later close.
            Report.SubmitClicked = true;
        
            Report.DynamicQuery = GetQueryString();
            // The answers go out with the post below, so no report is left pending.
            Report.NeedToSendReport = false;

            Report.PostIISLogAsync();
            IsWebBrowserVisible = Visibility.Collapsed;
            IsThankYouVisible = Visibility.Visible;
            _owner.Height = 400;
            isThankYouPage = true;
            currentDoc = currentDocThankYou;
            _owner.ShowWindowAsActive(true);
            AdjustWidthHeight(false);
        }
        /// <summary>
        /// Flags a pending report only when the survey was closed without submitting and the opt-in
        /// value is "1"; otherwise Report is left untouched.
        /// </summary>
        public void PreSendReport()
        {
            if (!Report.SubmitClicked && IXVEVO.SupportFramework.HPSFReporting.HPSFReporting.CIPOptin == "1")
            {
                try
                {
                    Report.SubmitClicked = false;

                    Report.NeedToSendReport = true;
                }
                catch
                {
                }
            }
        }
        // THis is a private function used to get selected radio button value
        private Dictionary<string, string> getRadioValues()
        {
            // Maps each radio group key to its checked value followed by ';'. Dictionary.Add
            // throws if two checked inputs share a group name.
            Dictionary<string, string> dicResult = new Dictionary<string, string>();
            //loop input elements
            foreach (HtmlElement el in currentDoc.GetElementsByTagName("input"))
            {
                foreach (string key in _CFConfig.CurrentTemplate.RadioGroups.Keys)
                {
                    if (el.GetAttribute("name") == key && el.GetAttribute("checked") == "True")
                    {
                        dicResult.Add(key, el.GetAttribute("value") + ";");
                    }
                }

            }
            return dicResult;
        }
        /// <summary>
        /// Places this window over the placement target. The top-left is the target's position in
        /// owner coordinates. The bottom-right is inset from the owner's edges by 77 units times
        /// the content scale (clamped to 0.6–1.5), plus 10 or 15, with a smaller side inset when
        /// the owner is maximized. Both corners are converted to device pixels.
        /// </summary>
        private void OnSizeLocationChanged()
        {
            try
            {
                double contentScale = winScaleTransform == null ? 1 : winScaleTransform.ScaleY;
                if (contentScale < 0.6)
                    contentScale = 0.6;
                if (contentScale > 1.5)
                    contentScale = 1.5;

                var topleft = _placementTarget.TranslatePoint(new PresentationPoint(), _owner);

               PresentationPoint bottomright = new PresentationPoint(0, 0);

               if (_owner.WindowState == WindowState.Maximized)
                {
                    // Example: maximized, scale 1, owner 1000x700 gives (995, 700 - 77 - 10 =
                    // 613).
                    bottomright = new PresentationPoint(
                    _owner.ActualWidth - 5, _owner.ActualHeight - 77 * contentScale - 10);
                }
                else
                {
               
                    // Example: normal state, scale 1.2, owner 690x400 gives (670, 400 - 92.4 - 15
                    // = 292.6).
                    bottomright = new PresentationPoint(
                     _owner.ActualWidth - 20, _owner.ActualHeight - 77 * contentScale - 15);
                }

                var source = (HwndSource)PresentationSource.FromVisual(_owner);
                var target = source.CompositionTarget;
                topleft = target.TransformToDevice.Transform(topleft);
                bottomright = target.TransformToDevice.Transform(bottomright);

                var topleftInScreen = new Win32.POINT(topleft);
                Win32.ClientToScreen(source.Handle, ref topleftInScreen);

                var bottomrightInScreen = new Win32.POINT(bottomright);
                var topleftInClient = new Win32.POINT(topleft);

                // MoveWindow takes a width and a height: the distances between the two corners in
                // the owner's client area.
                Win32.MoveWindow(
                    ((HwndSource)PresentationSource.FromVisual(this)).Handle,
                    topleftInScreen.X, topleftInScreen.Y, bottomrightInScreen.X - topleftInClient.X, bottomrightInScreen.Y - topleftInClient.Y,
                    true);
                // After a recentering, the first placement whose window height differs from the
                // document's scroll height resizes once more without relocating, and clears
                // reResize so the chain stops.
                if (reResize)
                {
                    if (this.Height != currentDoc.Body.ScrollRectangle.Height)
                    {
                        reResize = false;
                        AdjustWidthHeight(false);
                    }
                }
            }
            catch
            {
            }
        }
        //procesing the keyborad input
        private void Window_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Alt+F4 arrives as a system key, so F4 is read from SystemKey rather than Key.
            if (Keyboard.IsKeyDown(Key.Escape) || (Keyboard.Modifiers == ModifierKeys.Alt && e.SystemKey == Key.F4))
            {
                this.PreSendReport();
                Owner.Close();
            }
        }
        /// <summary>
        /// Copies the handler to a local before the null check, so an unsubscribe between the check
        /// and the call cannot leave it null.
        /// </summary>
        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChangedEventHandler changedEvent = PropertyChanged;
            if (changedEvent != null)
            {
                changedEvent(this,
                new System.ComponentModel.PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
