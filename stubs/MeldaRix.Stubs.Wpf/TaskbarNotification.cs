// Stand-in for the Hardcodet WPF tray icon library (Hardcodet.Wpf.TaskbarNotification), which no package serves here:
// a small tray icon over Windows Forms' NotifyIcon, with only the members the client uses (App, Themes/NotifyIcons.xaml,
// TaskbarIconHelper).
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Forms = System.Windows.Forms;

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// Which mouse clicks open the context menu.
    /// </summary>
    public enum PopupActivationMode
    {
        LeftClick,
        DoubleClick,
        RightClick,
        LeftOrRightClick,
        LeftOrDoubleClick,
        MiddleClick,
        All
    }

    /// <summary>
    /// The notification-area icon of the application: icon, tooltip, click commands, context menu and
    /// balloon tips. The icon shows once it has an image and goes away on <see cref="Dispose"/>, which
    /// also runs when the application exits.
    /// </summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
            nameof(IconSource), typeof(ImageSource), typeof(TaskbarIcon),
            new FrameworkPropertyMetadata(null, (d, e) => ((TaskbarIcon)d).Icon = ToIcon((ImageSource)e.NewValue)));

        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(
            nameof(ToolTipText), typeof(string), typeof(TaskbarIcon),
            new FrameworkPropertyMetadata(string.Empty, (d, e) => ((TaskbarIcon)d).notifyIcon.Text = ShortTip((string)e.NewValue)));

        public static readonly DependencyProperty MenuActivationProperty = DependencyProperty.Register(
            nameof(MenuActivation), typeof(PopupActivationMode), typeof(TaskbarIcon), new FrameworkPropertyMetadata(PopupActivationMode.RightClick));

        public static readonly DependencyProperty LeftClickCommandProperty = DependencyProperty.Register(
            nameof(LeftClickCommand), typeof(ICommand), typeof(TaskbarIcon), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty DoubleClickCommandProperty = DependencyProperty.Register(
            nameof(DoubleClickCommand), typeof(ICommand), typeof(TaskbarIcon), new FrameworkPropertyMetadata(null));

        public static readonly RoutedEvent TrayBalloonTipClickedEvent = EventManager.RegisterRoutedEvent(
            nameof(TrayBalloonTipClicked), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        /// <summary>Windows Forms refuses a tray tooltip longer than this.</summary>
        private const int MaxTipLength = 63;

        private readonly Forms.NotifyIcon notifyIcon = new Forms.NotifyIcon();

        /// <summary>
        /// A left click runs its command only once the double-click time has passed without a second
        /// click, so a double click runs the double-click command alone.
        /// </summary>
        private readonly DispatcherTimer leftClickTimer;

        private System.Drawing.Icon icon;
        private bool disposed;

        public TaskbarIcon()
        {
            leftClickTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(Forms.SystemInformation.DoubleClickTime) };
            leftClickTimer.Tick += (s, e) =>
            {
                leftClickTimer.Stop();
                Execute(LeftClickCommand);
            };
            notifyIcon.MouseClick += OnMouseClick;
            notifyIcon.MouseDoubleClick += OnMouseDoubleClick;
            notifyIcon.BalloonTipClicked += (s, e) => RaiseEvent(new RoutedEventArgs(TrayBalloonTipClickedEvent, this));
            // Windows Forms adds the icon to the notification area once it has an image.
            notifyIcon.Visible = true;
            if (Application.Current != null)
            {
                Application.Current.Exit += (s, e) => Dispose();
            }
        }

        public ImageSource IconSource
        {
            get => (ImageSource)this.GetValue(IconSourceProperty);
            set => this.SetValue(IconSourceProperty, value);
        }

        public string ToolTipText
        {
            get => (string)this.GetValue(ToolTipTextProperty);
            set => this.SetValue(ToolTipTextProperty, value);
        }

        public PopupActivationMode MenuActivation
        {
            get => (PopupActivationMode)this.GetValue(MenuActivationProperty);
            set => this.SetValue(MenuActivationProperty, value);
        }

        public ICommand LeftClickCommand
        {
            get => (ICommand)this.GetValue(LeftClickCommandProperty);
            set => this.SetValue(LeftClickCommandProperty, value);
        }

        public ICommand DoubleClickCommand
        {
            get => (ICommand)this.GetValue(DoubleClickCommandProperty);
            set => this.SetValue(DoubleClickCommandProperty, value);
        }

        /// <summary>
        /// The popup that hosts a tray popup. The client sets no tray popup (its menu is the
        /// <see cref="FrameworkElement.ContextMenu"/>), so there is none: always null.
        /// </summary>
        public Popup TrayPopupResolved => null;

        /// <summary>
        /// The icon shown in the notification area; <see cref="IconSource"/> sets it, and so can the
        /// client directly.
        /// </summary>
        public System.Drawing.Icon Icon
        {
            get => this.icon;
            set
            {
                this.icon = value;
                if (!disposed)
                {
                    notifyIcon.Icon = value;
                }
            }
        }

        public event RoutedEventHandler TrayBalloonTipClicked
        {
            add => this.AddHandler(TrayBalloonTipClickedEvent, value);
            remove => this.RemoveHandler(TrayBalloonTipClickedEvent, value);
        }

        /// <summary>
        /// Shows a balloon tip over the icon. Windows Forms takes no image of the caller's, so the
        /// balloon has none of its own; Windows shows it as the application's notification.
        /// </summary>
        public void ShowBalloonTip(string title, string message, System.Drawing.Icon customIcon, bool largeIcon = false)
        {
            if (!disposed)
            {
                // Windows Forms refuses an empty text.
                notifyIcon.ShowBalloonTip(10000, title ?? string.Empty, string.IsNullOrEmpty(message) ? " " : message, Forms.ToolTipIcon.None);
            }
        }

        /// <summary>Takes the icon off the notification area.</summary>
        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            leftClickTimer.Stop();
            if (ContextMenu != null)
            {
                ContextMenu.IsOpen = false;
            }

            notifyIcon.Visible = false;
            notifyIcon.Dispose();
        }

        private void OnMouseClick(object sender, Forms.MouseEventArgs e)
        {
            if (Opens(MenuActivation, e.Button, doubleClick: false))
            {
                ShowContextMenu();
            }

            if (e.Button == Forms.MouseButtons.Left && LeftClickCommand != null)
            {
                leftClickTimer.Stop();
                leftClickTimer.Start();
            }
        }

        private void OnMouseDoubleClick(object sender, Forms.MouseEventArgs e)
        {
            if (e.Button != Forms.MouseButtons.Left)
            {
                return;
            }

            // The first click of the two runs no left-click command.
            leftClickTimer.Stop();
            if (Opens(MenuActivation, e.Button, doubleClick: true))
            {
                ShowContextMenu();
            }

            Execute(DoubleClickCommand);
        }

        private static bool Opens(PopupActivationMode mode, Forms.MouseButtons button, bool doubleClick)
        {
            bool left = button == Forms.MouseButtons.Left;
            switch (mode)
            {
                case PopupActivationMode.LeftClick: return left && !doubleClick;
                case PopupActivationMode.DoubleClick: return left && doubleClick;
                case PopupActivationMode.RightClick: return button == Forms.MouseButtons.Right;
                case PopupActivationMode.LeftOrRightClick: return (left && !doubleClick) || button == Forms.MouseButtons.Right;
                case PopupActivationMode.LeftOrDoubleClick: return left;
                case PopupActivationMode.MiddleClick: return button == Forms.MouseButtons.Middle;
                default: return true;
            }
        }

        /// <summary>
        /// Opens the context menu at the mouse. The menu is in no visual tree under the icon, so it
        /// takes the icon's DataContext (the client's view model).
        /// </summary>
        private void ShowContextMenu()
        {
            var menu = ContextMenu;
            if (menu == null)
            {
                return;
            }

            menu.DataContext = DataContext;
            menu.Placement = PlacementMode.MousePoint;
            menu.IsOpen = true;

            // The menu closes on a click elsewhere only if its window is in the foreground.
            if (PresentationSource.FromVisual(menu) is HwndSource source)
            {
                SetForegroundWindow(source.Handle);
            }
        }

        private static void Execute(ICommand command)
        {
            if (command != null && command.CanExecute(null))
            {
                command.Execute(null);
            }
        }

        private static string ShortTip(string text)
        {
            text = text ?? string.Empty;
            return text.Length > MaxTipLength ? text.Substring(0, MaxTipLength) : text;
        }

        /// <summary>
        /// The image as an icon: an .ico resource read as it is (its pack URI), any other bitmap drawn
        /// into one.
        /// </summary>
        private static System.Drawing.Icon ToIcon(ImageSource source)
        {
            if (source == null)
            {
                return null;
            }

            if (Uri.TryCreate(source.ToString(), UriKind.Absolute, out Uri uri) && uri.Scheme == "pack")
            {
                try
                {
                    var resource = Application.GetResourceStream(uri);
                    if (resource != null)
                    {
                        using (var stream = resource.Stream)
                        {
                            return new System.Drawing.Icon(stream);
                        }
                    }
                }
                catch (Exception e) when (e is IOException || e is ArgumentException)
                {
                    // Not an .ico resource: drawn below.
                }
            }

            if (!(source is BitmapSource bitmap))
            {
                return null;
            }

            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));
            using (var png = new MemoryStream())
            {
                encoder.Save(png);
                png.Position = 0;
                using (var drawn = new System.Drawing.Bitmap(png))
                {
                    IntPtr handle = drawn.GetHicon();
                    try
                    {
                        // The copy owns its own handle.
                        return (System.Drawing.Icon)System.Drawing.Icon.FromHandle(handle).Clone();
                    }
                    finally
                    {
                        DestroyIcon(handle);
                    }
                }
            }
        }

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);
    }
}
