// Stand-in for the Hardcodet WPF tray icon library (Hardcodet.Wpf.TaskbarNotification), which no package serves here.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace Hardcodet.Wpf.TaskbarNotification
{
    /// <summary>
    /// Which mouse clicks open the tray popup or the context menu.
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
    /// The notification-area icon of the application: icon, tooltip, popup and balloon tips.
    /// </summary>
    public class TaskbarIcon : FrameworkElement, IDisposable
    {
        public static readonly DependencyProperty IconSourceProperty = DependencyProperty.Register(
            nameof(IconSource), typeof(ImageSource), typeof(TaskbarIcon), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty ToolTipTextProperty = DependencyProperty.Register(
            nameof(ToolTipText), typeof(string), typeof(TaskbarIcon), new FrameworkPropertyMetadata(string.Empty));

        public static readonly DependencyProperty TrayPopupProperty = DependencyProperty.Register(
            nameof(TrayPopup), typeof(UIElement), typeof(TaskbarIcon), new FrameworkPropertyMetadata(null, OnTrayPopupChanged));

        public static readonly DependencyProperty TrayToolTipProperty = DependencyProperty.Register(
            nameof(TrayToolTip), typeof(UIElement), typeof(TaskbarIcon), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty MenuActivationProperty = DependencyProperty.Register(
            nameof(MenuActivation), typeof(PopupActivationMode), typeof(TaskbarIcon), new FrameworkPropertyMetadata(PopupActivationMode.RightClick));

        public static readonly DependencyProperty PopupActivationProperty = DependencyProperty.Register(
            nameof(PopupActivation), typeof(PopupActivationMode), typeof(TaskbarIcon), new FrameworkPropertyMetadata(PopupActivationMode.LeftClick));

        public static readonly DependencyProperty LeftClickCommandProperty = DependencyProperty.Register(
            nameof(LeftClickCommand), typeof(ICommand), typeof(TaskbarIcon), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty DoubleClickCommandProperty = DependencyProperty.Register(
            nameof(DoubleClickCommand), typeof(ICommand), typeof(TaskbarIcon), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty NoLeftClickDelayProperty = DependencyProperty.Register(
            nameof(NoLeftClickDelay), typeof(bool), typeof(TaskbarIcon), new FrameworkPropertyMetadata(false));

        private static readonly DependencyPropertyKey TrayPopupResolvedPropertyKey = DependencyProperty.RegisterReadOnly(
            nameof(TrayPopupResolved), typeof(Popup), typeof(TaskbarIcon), new FrameworkPropertyMetadata(null));

        public static readonly DependencyProperty TrayPopupResolvedProperty = TrayPopupResolvedPropertyKey.DependencyProperty;

        public static readonly RoutedEvent TrayBalloonTipShownEvent = EventManager.RegisterRoutedEvent(
            nameof(TrayBalloonTipShown), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        public static readonly RoutedEvent TrayBalloonTipClickedEvent = EventManager.RegisterRoutedEvent(
            nameof(TrayBalloonTipClicked), RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(TaskbarIcon));

        private System.Drawing.Icon icon;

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

        public UIElement TrayPopup
        {
            get => (UIElement)this.GetValue(TrayPopupProperty);
            set => this.SetValue(TrayPopupProperty, value);
        }

        public UIElement TrayToolTip
        {
            get => (UIElement)this.GetValue(TrayToolTipProperty);
            set => this.SetValue(TrayToolTipProperty, value);
        }

        public PopupActivationMode MenuActivation
        {
            get => (PopupActivationMode)this.GetValue(MenuActivationProperty);
            set => this.SetValue(MenuActivationProperty, value);
        }

        public PopupActivationMode PopupActivation
        {
            get => (PopupActivationMode)this.GetValue(PopupActivationProperty);
            set => this.SetValue(PopupActivationProperty, value);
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

        public bool NoLeftClickDelay
        {
            get => (bool)this.GetValue(NoLeftClickDelayProperty);
            set => this.SetValue(NoLeftClickDelayProperty, value);
        }

        /// <summary>
        /// The popup that hosts <see cref="TrayPopup"/>; null while no tray popup is set.
        /// </summary>
        public Popup TrayPopupResolved => (Popup)this.GetValue(TrayPopupResolvedProperty);

        /// <summary>
        /// The icon shown in the notification area.
        /// </summary>
        public System.Drawing.Icon Icon
        {
            get => this.icon;
            set => this.icon = value;
        }

        public event RoutedEventHandler TrayBalloonTipShown
        {
            add => this.AddHandler(TrayBalloonTipShownEvent, value);
            remove => this.RemoveHandler(TrayBalloonTipShownEvent, value);
        }

        public event RoutedEventHandler TrayBalloonTipClicked
        {
            add => this.AddHandler(TrayBalloonTipClickedEvent, value);
            remove => this.RemoveHandler(TrayBalloonTipClickedEvent, value);
        }

        /// <summary>
        /// Shows a balloon tip over the icon and raises <see cref="TrayBalloonTipShown"/>.
        /// </summary>
        public void ShowBalloonTip(string title, string message, System.Drawing.Icon customIcon, bool largeIcon = false)
        {
            this.RaiseEvent(new RoutedEventArgs(TrayBalloonTipShownEvent, this));
        }

        public void Dispose()
        {
            var popup = this.TrayPopupResolved;
            if (popup != null)
            {
                popup.IsOpen = false;
            }
        }

        private static void OnTrayPopupChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var owner = (TaskbarIcon)d;
            var popup = owner.TrayPopupResolved;
            if (e.NewValue is UIElement element)
            {
                if (popup == null)
                {
                    popup = new Popup { StaysOpen = false, Placement = PlacementMode.Mouse, AllowsTransparency = true };
                    owner.SetValue(TrayPopupResolvedPropertyKey, popup);
                }

                popup.Child = element;
                popup.DataContext = owner.DataContext;
            }
            else if (popup != null)
            {
                popup.IsOpen = false;
                popup.Child = null;
                owner.SetValue(TrayPopupResolvedPropertyKey, null);
            }
        }
    }
}
