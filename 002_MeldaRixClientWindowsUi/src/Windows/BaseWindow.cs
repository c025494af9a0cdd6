/*
 * Provides the abstract WPF window that the app's windows derive from. It wires the close,
 * minimize and maximize commands, and it tracks the last non-minimized state so the position can
 * be stored on close when RememberWindowPosition is set. It hosts modal dialogs by adding them to
 * the grid that the derived class supplies. Once the native handle exists, a message hook clamps
 * maximized bounds to the current monitor's working area and enforces a DPI-scaled minimum size.
 * ShowAsync pairs with OnClosing through a manual-reset event so that a caller can await the
 * window's closing.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shell;
using System.Windows.Threading;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Resources;
using MessageWindow = MeldaRix.Client.Windows.Ui.Windows.MessageWindow;
using Rectangle = System.Drawing.Rectangle;
using Screen = System.Windows.Forms.Screen;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Derived classes supply the grid that hosts modal dialogs and the analytics page for the
    /// window.
    /// </summary>
    public abstract class BaseWindow : Window, IPrimaryWindow
    {
        /// <summary>
        /// ShowIcon defaults to true, BorderBackground to white, ContentBorder to null,
        /// PlacementMode to RightOverlap and RememberWindowPosition to false; of these, this
        /// class's logic reads only RememberWindowPosition, in BaseWindow_Closing.
        /// </summary>
        public static readonly DependencyProperty ShowIconProperty =
            DependencyProperty.Register("ShowIcon", typeof(bool), typeof(BaseWindow), new PropertyMetadata(true));

        public static readonly DependencyProperty BorderBackgroundProperty =
            DependencyProperty.Register("BorderBackground", typeof(Brush), typeof(BaseWindow), new PropertyMetadata(Brushes.White));

        public static readonly DependencyProperty ContentBorderProperty =
            DependencyProperty.Register("ContentBorder", typeof(Border), typeof(BaseWindow), new PropertyMetadata(null));

        public static readonly DependencyProperty PlacementModeProperty =
            DependencyProperty.Register("PlacementMode", typeof(WindowPlacementMode), typeof(BaseWindow), new PropertyMetadata(WindowPlacementMode.RightOverlap));

        public static readonly DependencyProperty RememberWindowPositionProperty =
            DependencyProperty.Register("RememberWindowPosition", typeof(bool), typeof(BaseWindow), new PropertyMetadata(false));

        /// <summary>
        /// Starts unsignaled; ShowAsync resets it and waits, and OnClosing signals it, so one close
        /// releases every pending ShowAsync at once.
        /// </summary>
        private readonly EventWaitHandle windowWaiter = new ManualResetEvent(false);

        /// <summary>
        /// Resolved on first use of DispatcherService or AnalyticsService rather than at
        /// construction.
        /// </summary>
        private readonly Lazy<IUIDispatcherService> dispatcherService =
            new Lazy<IUIDispatcherService>(() => ServiceLocator.Current.GetInstance<IUIDispatcherService>());

        private readonly Lazy<IAnalyticsService> analyticsService =
            new Lazy<IAnalyticsService>(() => Ioc.ServiceLocator.GetInstance<IAnalyticsService>());

        /// <summary>
        /// Stays Normal, the enum default, until a size change; minimizing never overwrites it, so
        /// it holds Normal or Maximized.
        /// </summary>
        private WindowState lastNonMinimizedState;

        /// <summary>
        /// Cached by TryInitHandleSource; it stays null until the native handle has been looked up.
        /// </summary>
        protected HwndSource handleSource;

        protected BaseWindow()
        {
            SizeChanged += BaseWindow_SizeChanged;
            Closing += BaseWindow_Closing;
            CloseCommand = new RelayCommand(ExecuteCloseCommand, CanExecuteCloseCommand);
            MinimizeCommand = new RelayCommand(ExecuteMinimizeCommand, CanExecuteMinimizeCommand);
            MaximizeCommand = new RelayCommand(ExecuteMaximizeCommand, CanExecuteMaximizeCommand);

            Icon = new BitmapImage(ImageResources.WindowIcon);

            SourceInitialized += BaseWindow_SourceInitialized;
            WindowStyle = WindowStyle.SingleBorderWindow;
            AllowsTransparency = false;
            Style = null;
            Title = Globals.AppTitle;

            // RegisterMessages is virtual and called here, so a derived override runs before the
            // derived constructor body and must not depend on fields that body sets.
            RegisterMessages();
        }

        protected abstract Grid BaseLayoutRoot { get; }

        protected abstract AnalyticsPage Page { get; }

        protected IUIDispatcherService DispatcherService => dispatcherService.Value;

        protected IAnalyticsService AnalyticsService => analyticsService.Value;


        public ICommand CloseCommand { get; private set; }


        private void ExecuteCloseCommand()
        {
            Close();
        }


        private bool CanExecuteCloseCommand()
        {
            return true;
        }


        public ICommand MinimizeCommand { get; private set; }


        private void ExecuteMinimizeCommand()
        {
            // A minimized window always returns to Normal here, not to an earlier Maximized state.
            WindowState = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState.Minimized;
        }


        private bool CanExecuteMinimizeCommand()
        {
            return true;
        }


        public ICommand MaximizeCommand { get; private set; }


        private void ExecuteMaximizeCommand()
        {
            // From Minimized this goes to Maximized, since only Maximized toggles back to Normal.
            WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        }


        private bool CanExecuteMaximizeCommand()
        {
            return true;
        }


        /// <summary>
        /// Runs as a Closing handler, which base.OnClosing raises after windowWaiter is signaled; a
        /// window closed while minimized is stored with its last Normal or Maximized state.
        /// </summary>
        protected virtual void BaseWindow_Closing(object sender, CancelEventArgs e)
        {
            UnregisterMessages();
            if (RememberWindowPosition)
            {
                WindowPositioner.StorePosition(this, lastNonMinimizedState);
            }
        }

        protected virtual void RegisterMessages()
        {
        }


        /// <summary>
        /// Unregisters this window from Ioc.Messenger when it closes; overrides should call the
        /// base to keep that.
        /// </summary>
        protected virtual void UnregisterMessages()
        {
            Ioc.Messenger.Unregister(this);
        }


        public bool ShowIcon
        {
            get => (bool)GetValue(ShowIconProperty);
            set => SetValue(ShowIconProperty, value);
        }


        /// <summary>
        /// Window.Show is not virtual, so this hides it; a call through a Window-typed reference
        /// runs only the base Show and skips the activation below.
        /// </summary>
        public virtual void Show()
        {
            base.Show();
            Activate();
            // Turning Topmost on and immediately off brings the window in front of others without
            // leaving it topmost.
            Topmost = true;
            Topmost = false; 
            Focus();
        }


        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // WindowManager removal happens after the base has finished closing the window.
            WindowManager.Remove(this);
        }


        protected override void OnClosing(CancelEventArgs e)
        {
            // Set is called only while the handle is neither closed nor invalid.
            if (IsWindowWaiterValid())
            {
                windowWaiter.Set();
            }
            // base.OnClosing raises the Closing event, so awaiting ShowAsync calls are released
            // before BaseWindow_Closing and other handlers run.
            base.OnClosing(e);
        }


        /// <summary>
        /// The wait runs on a thread-pool thread, so the UI thread stays free to pump messages,
        /// including the one that closes the window.
        /// </summary>
        public virtual async Task ShowAsync()
        {
            Show();
            if (!(windowWaiter is null))
            {
                // Reset clears a signal left by an earlier close so the wait blocks until the next
                // one.
                windowWaiter.Reset();

                await Task.Run(() => windowWaiter.WaitOne());
            }
        }


        private bool IsWindowWaiterValid()
        {
            return !(windowWaiter is null)
                   && !windowWaiter.SafeWaitHandle.IsClosed
                   && !windowWaiter.SafeWaitHandle.IsInvalid;
        }


        private void BaseWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (WindowState != WindowState.Minimized)
            {
                lastNonMinimizedState = WindowState;
            }
        }


        protected bool IsInDesignMode => DesignerProperties.GetIsInDesignMode(this);


        public Brush BorderBackground
        {
            get => (Brush)GetValue(BorderBackgroundProperty);
            set => SetValue(BorderBackgroundProperty, value);
        }


        public Border ContentBorder
        {
            get => (Border)GetValue(ContentBorderProperty);
            set => SetValue(ContentBorderProperty, value);
        }

        /// <summary>
        ///     Defines the placement mode of the window
        /// </summary>
        public WindowPlacementMode PlacementMode
        {
            get => (WindowPlacementMode)GetValue(PlacementModeProperty);
            set => SetValue(PlacementModeProperty, value);
        }


        /// <summary>
        ///     Defines if the window is repositioned based on where it was previously displayed or not.
        /// </summary>
        public bool RememberWindowPosition
        {
            get => (bool)GetValue(RememberWindowPositionProperty);
            set => SetValue(RememberWindowPositionProperty, value);
        }

        /// <summary>
        /// For the hooked WM_RESIZE message, lParam is read as a WindowPos. When NOMOVE is clear,
        /// Cx and Cy are raised to MinWidth and MinHeight times WindowPositioner.DpiScaleFactor:
        /// for example, MinWidth 400 at factor 1.5 gives 600, so a Cx of 500 becomes 600. It
        /// returns true only when a changed size was written back, and WindowProc uses that as the
        /// handled flag.
        /// </summary>
        private static bool WmMinMaxResize(IntPtr hwnd, IntPtr lParam)
        {
            var pos = (WindowPos)Marshal.PtrToStructure(lParam, typeof(WindowPos));

            if ((pos.Flags & SWP.NOMOVE) != 0)
            {
                return false;
            }

            var wnd = (Window)HwndSource.FromHwnd(hwnd).RootVisual;
            if (wnd is null)
            {
                return false;
            }

            var changedPos = false;

            var minSize = new System.Windows.Point(wnd.MinWidth * WindowPositioner.DpiScaleFactor.X, wnd.MinHeight * WindowPositioner.DpiScaleFactor.Y);

            if (pos.Cx < minSize.X)
            {
                pos.Cx = (int)minSize.X;
                changedPos = true;
            }
            if (pos.Cy < minSize.Y)
            {
                pos.Cy = (int)minSize.Y;
                changedPos = true;
            }
            if (!changedPos)
            {
                return false;
            }
            // Writes the clamped size back into the caller's buffer.
            Marshal.StructureToPtr(pos, lParam, true);

            return true;
        }

        /// <summary>
        /// Sets MaxPosition relative to the monitor holding hwnd and MaxSize to that monitor's
        /// working area. For example, bounds 0,0–1920,1080 with a 40 px taskbar at the bottom give
        /// a working area of 0,0–1920,1040, so MaxPosition is (0,0) and MaxSize is 1920×1040. A 60
        /// px taskbar on the left instead gives MaxPosition.X 60.
        /// </summary>
        private static void WmGetMinMaxInfo(IntPtr hwnd, IntPtr lParam)
        {
            var mmi = (MinMaxInfo)Marshal.PtrToStructure(lParam, typeof(MinMaxInfo));

            // Adjust the maximized size and position to fit the work area of the correct monitor
            Screen currentScreen = Screen.FromHandle(hwnd);
            Rectangle workingArea = currentScreen.WorkingArea;
            Rectangle monitorArea = currentScreen.Bounds;
            mmi.MaxPosition.X = Math.Abs(workingArea.Left - monitorArea.Left);
            mmi.MaxPosition.Y = Math.Abs(workingArea.Top - monitorArea.Top);
            mmi.MaxSize.X = Math.Abs(workingArea.Right - workingArea.Left);
            mmi.MaxSize.Y = Math.Abs(workingArea.Bottom - workingArea.Top);
            
            Marshal.StructureToPtr(mmi, lParam, true);
        }


        /// <summary>
        /// The hook is added once the native handle exists, which is when SourceInitialized fires.
        /// </summary>
        private void BaseWindow_SourceInitialized(object sender, EventArgs e)
        {
            if (TryInitHandleSource())
            {
                handleSource.AddHook(WindowProc);
            }
        }


        /// <summary>
        /// Returns true at once when a source is already cached; otherwise it looks one up from
        /// this window's handle, caches it and returns false if none is found.
        /// </summary>
        protected bool TryInitHandleSource()
        {
            if (handleSource != null)
            {
                return true;
            }

            var hwnd = new WindowInteropHelper(this).Handle;
            handleSource = HwndSource.FromHwnd(hwnd);
            return handleSource != null;
        }

        /// <summary>
        /// A single static hook serves every window and always returns zero; WM_GETMINMAXINFO is
        /// always marked handled, while WM_RESIZE is marked handled only when a size was changed.
        /// </summary>
        private static IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            switch (msg)
            {
                case SWP.WM_GETMINMAXINFO:
                    WmGetMinMaxInfo(hwnd, lParam);
                    handled = true;
                    break;
                case SWP.WM_RESIZE:
                    handled = WmMinMaxResize(hwnd, lParam);
                    break;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Two sequential ints give the native point layout used inside MinMaxInfo.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct Point
        {
            public int X;
            public int Y;

            public Point(int x, int y)
            {
                X = x;
                Y = y;
            }
        }

        /// <summary>
        /// Marshaling maps the five points by position onto the native buffer, so their order must
        /// not change.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MinMaxInfo
        {
            public Point Reserved;
            public Point MaxSize;
            public Point MaxPosition;
            public Point MinTrackSize;
            public Point MaxTrackSize;
        }

        /// <summary>
        /// Read from lParam and written back to it, so field order and types must match the native
        /// structure.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct WindowPos
        {
            public IntPtr Hwnd;
            public IntPtr HwndInsertAfter;
            public int X;
            public int Y;
            public int Cx;
            public int Cy;
            public int Flags;
        }

        internal static class SWP
        {
            public const int NOMOVE = 0x0002;
            public const int WM_GETMINMAXINFO = 0x0024;
            public const int WM_RESIZE = 0x0046;
        }
        
        /// <summary>
        /// Clears the spans set by ShowDialog before removal so the dialog doesn't keep them if
        /// placed elsewhere.
        /// </summary>
        public virtual void RemoveDialog(ModalDialog dialog)
        {
            dialog.ClearValue(Grid.RowSpanProperty);
            dialog.ClearValue(Grid.ColumnSpanProperty);
            BaseLayoutRoot?.Children.Remove(dialog);
        }

        public virtual void ShowDialog(ModalDialog dialog)
        {
            // A span of 100 makes the dialog cover the whole grid, provided the grid has no more
            // than 100 rows and 100 columns.
            Grid.SetRowSpan(dialog, 100);
            Grid.SetColumnSpan(dialog, 100);

            // Removing first keeps a dialog already in the grid from being added twice, and it
            // leaves the dialog last among the children so it draws above siblings with equal
            // ZIndex.
            BaseLayoutRoot?.Children.Remove(dialog);
            BaseLayoutRoot?.Children.Add(dialog);
        }
    }
}
