// Stand-in for the support framework's ResourceWindow (see ResourceWindow.xaml).
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace IXVEVO.SupportFramework.UI.Controls
{
    public partial class ResourceWindow : UserControl
    {
        public static readonly DependencyProperty ResourceTitleProperty = DependencyProperty.Register("ResourceTitle", typeof(string), typeof(ResourceWindow));
        public static readonly DependencyProperty AppContentProperty = DependencyProperty.Register("AppContent", typeof(object), typeof(ResourceWindow));
        public static readonly DependencyProperty OverlayContentProperty = DependencyProperty.Register("OverlayContent", typeof(object), typeof(ResourceWindow));
        public static readonly DependencyProperty OverlayVisibilityProperty = DependencyProperty.Register("OverlayVisibility", typeof(Visibility), typeof(ResourceWindow), new PropertyMetadata(Visibility.Collapsed));
        public static readonly DependencyProperty CloseCommandProperty = DependencyProperty.Register("CloseCommand", typeof(ICommand), typeof(ResourceWindow));
        public static readonly DependencyProperty HelpCommandProperty = DependencyProperty.Register("HelpCommand", typeof(ICommand), typeof(ResourceWindow));
        public static readonly DependencyProperty HelpTextProperty = DependencyProperty.Register("HelpText", typeof(string), typeof(ResourceWindow));

        /// <summary>
        /// 0.85 is the page's native size; the content is scaled by Zoom / 0.85.
        /// </summary>
        public static readonly DependencyProperty ZoomProperty = DependencyProperty.Register("Zoom", typeof(double), typeof(ResourceWindow),
            new FrameworkPropertyMetadata(0.85, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnZoomChanged));

        /// <summary>
        /// The inverse of the content's zoom, for placing things given in screen units.
        /// </summary>
        public static readonly DependencyProperty ZoomInverseProperty = DependencyProperty.Register("ZoomInverse", typeof(GeneralTransform), typeof(ResourceWindow));

        private Window _window;

        public ResourceWindow()
        {
            InitializeComponent();
        }

        public string ResourceTitle { get { return (string)GetValue(ResourceTitleProperty); } set { SetValue(ResourceTitleProperty, value); } }
        public object AppContent { get { return GetValue(AppContentProperty); } set { SetValue(AppContentProperty, value); } }
        public object OverlayContent { get { return GetValue(OverlayContentProperty); } set { SetValue(OverlayContentProperty, value); } }
        public Visibility OverlayVisibility { get { return (Visibility)GetValue(OverlayVisibilityProperty); } set { SetValue(OverlayVisibilityProperty, value); } }
        public ICommand CloseCommand { get { return (ICommand)GetValue(CloseCommandProperty); } set { SetValue(CloseCommandProperty, value); } }
        public ICommand HelpCommand { get { return (ICommand)GetValue(HelpCommandProperty); } set { SetValue(HelpCommandProperty, value); } }
        public string HelpText { get { return (string)GetValue(HelpTextProperty); } set { SetValue(HelpTextProperty, value); } }
        public GeneralTransform ZoomInverse { get { return (GeneralTransform)GetValue(ZoomInverseProperty); } set { SetValue(ZoomInverseProperty, value); } }
        public double Zoom { get { return (double)GetValue(ZoomProperty); } set { SetValue(ZoomProperty, value); } }

        private static void OnZoomChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var frame = (ResourceWindow)d;
            frame.ContentScaleTransform.ScaleX = frame.ContentScaleTransform.ScaleY = (double)e.NewValue / 0.85;
            frame.ZoomInverse = frame.ContentScaleTransform.Inverse;
        }

        /// <summary>
        /// Makes the frame the window's chrome: no system border, the window's title follows
        /// ResourceTitle.
        /// </summary>
        public void InitializeWindow(Window window)
        {
            _window = window;
            window.WindowStyle = WindowStyle.None;
            window.ResizeMode = ResizeMode.CanResizeWithGrip;
            BindingOperations.SetBinding(window, Window.TitleProperty, new Binding("ResourceTitle") { Source = this });
        }

        /// <summary>
        /// Shows the window, restored and in front.
        /// </summary>
        public void ActiveWindow()
        {
            _window.Show();
            if (_window.WindowState == WindowState.Minimized)
            {
                _window.WindowState = WindowState.Normal;
            }
            _window.Activate();
            _window.Topmost = true;
            _window.Topmost = false;
        }

        private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            _window.DragMove();
        }
    }
}
