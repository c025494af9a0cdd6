/*
 * Gives a Button brushes and images for the hover, pressed and disabled states, on top of its
 * normal look. The constructor subscribes to mouse-enter, mouse-leave, left-button down and up
 * (preview), and enabled-changed. Each handler stores the normal brushes once, through
 * SetDefaultBrushes, and then swaps in the state brush only if that brush was set. Image states
 * work by showing exactly one of four Image elements taken from the control template in
 * OnApplyTemplate. They only change when the ImageControl part exists and the matching state image
 * source is set. OnIsEnabledChanged re-applies the enabled or disabled image, both after the
 * template loads and after a mouse-leave while disabled.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MeldaRix.Client.Windows.Ui.Extensions;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class BetterButton : Button
    {
        /// <summary>
        /// These four template parts are filled by OnApplyTemplate. Each is null until the template
        /// is applied, or if the template has no element of that name that is an Image.
        /// </summary>
        protected Image ImageControl;
        protected Image HoverImageControl;
        protected Image PressedImageControl;
        protected Image DisabledImageControl;

        #region Dependency Properties

        /// <summary>
        /// IsHovering is registered read-only, so only this class can change it, through this key
        /// in the private setter. Outside code reads it through IsHoveringProperty, for example in
        /// triggers.
        /// </summary>
        private static readonly DependencyPropertyKey IsHoveringKey =
            DependencyProperty.RegisterReadOnly(
                "IsHovering",
                typeof (Boolean),
                typeof (BetterButton),
                new PropertyMetadata(false));

        public static readonly DependencyProperty IsHoveringProperty = IsHoveringKey.DependencyProperty;

        /// <summary>
        /// Nothing in this class reads ContentMargin, IconMargin or CornerRadius. It only stores
        /// them, so any effect they have comes from outside the class.
        /// </summary>
        public static readonly DependencyProperty ContentMarginProperty =
            DependencyProperty.Register(
                "ContentMargin",
                typeof (Thickness),
                typeof (BetterButton),
                new PropertyMetadata(new Thickness(0)));

        public static readonly DependencyProperty IconMarginProperty =
            DependencyProperty.Register(
                "IconMargin",
                typeof (Thickness),
                typeof (BetterButton),
                new PropertyMetadata(new Thickness(0)));

        /// <summary>
        /// The hover and pressed brushes default to null, and null means "no change": the handlers
        /// skip a state brush that is null.
        /// </summary>
        public static readonly DependencyProperty HoverBackgroundProperty =
            DependencyProperty.Register(
                "HoverBackground",
                typeof (Brush),
                typeof (BetterButton),
                new PropertyMetadata(null));

        public static readonly DependencyProperty HoverForegroundProperty =
            DependencyProperty.Register(
                "HoverForeground",
                typeof (Brush),
                typeof (BetterButton),
                new PropertyMetadata(null));

        public static readonly DependencyProperty PressedBackgroundProperty =
            DependencyProperty.Register(
                "PressedBackground",
                typeof (Brush),
                typeof (BetterButton),
                new PropertyMetadata(null));

        public static readonly DependencyProperty PressedForegroundProperty =
            DependencyProperty.Register(
                "PressedForeground",
                typeof (Brush),
                typeof (BetterButton),
                new PropertyMetadata(null));

        /// <summary>
        /// These four image sources decide which states swap images. Hover and pressed swaps need
        /// HoverImageSource or PressedImageSource. The disabled swap needs DisabledImageSource. The
        /// class itself never reads ImageSource.
        /// </summary>
        public static readonly DependencyProperty ImageSourceProperty =
            DependencyProperty.Register(
                "ImageSource",
                typeof (ImageSource),
                typeof (BetterButton),
                new PropertyMetadata(null));

        public static readonly DependencyProperty HoverImageSourceProperty =
            DependencyProperty.Register(
                "HoverImageSource",
                typeof (ImageSource),
                typeof (BetterButton),
                new PropertyMetadata(null));

        public static readonly DependencyProperty PressedImageSourceProperty =
            DependencyProperty.Register(
                "PressedImageSource",
                typeof (ImageSource),
                typeof (BetterButton),
                new PropertyMetadata(null));

        public static readonly DependencyProperty DisabledImageSourceProperty =
            DependencyProperty.Register(
                "DisabledImageSource",
                typeof (ImageSource),
                typeof (BetterButton),
                new PropertyMetadata(null));

        public static readonly DependencyProperty ImageStretchProperty =
            DependencyProperty.Register(
                "ImageStretch",
                typeof (Stretch),
                typeof (BetterButton),
                new PropertyMetadata(Stretch.None));

        /// <summary>
        /// Width and height default to NaN rather than 0. NaN is the value WPF size properties use
        /// for automatic sizing.
        /// </summary>
        public static readonly DependencyProperty ImageWidthProperty =
            DependencyProperty.Register(
                "ImageWidth",
                typeof (double),
                typeof (BetterButton),
                new PropertyMetadata(Double.NaN));

        public static readonly DependencyProperty ImageHeightProperty =
            DependencyProperty.Register(
                "ImageHeight",
                typeof (double),
                typeof (BetterButton),
                new PropertyMetadata(Double.NaN));

        public static readonly DependencyProperty CornerRadiusProperty =
            DependencyProperty.Register(
                "CornerRadius",
                typeof(CornerRadius),
                typeof(BetterButton),
                new PropertyMetadata(new CornerRadius(2)));

        #endregion

        /// <summary>
        /// These fields hold the brushes to restore when a hover or press ends. They are captured
        /// the first time any mouse handler runs and are then kept. If Background is changed later,
        /// the next leave or release still puts back the brush captured at first use, provided a
        /// hover or pressed brush is set.
        /// </summary>
        private Brush normalBackground;
        private Brush normalForeground;

        /// <summary>
        /// The handlers for button press and release use the preview (tunneling) events. Button
        /// handles the bubbling left-button events itself, so these handlers run before that
        /// happens.
        /// </summary>
        public BetterButton()
        {
            MouseEnter += BetterButton_MouseEnter;
            MouseLeave += BetterButton_MouseLeave;
            PreviewMouseLeftButtonDown += BetterButton_MouseLeftButtonDown;
            PreviewMouseLeftButtonUp += BetterButton_MouseLeftButtonUp;
            IsEnabledChanged += BetterButton_IsEnabledChanged;
        }

        /// <summary>
        /// OnIsEnabledChanged is called here because IsEnabledChanged can fire before the template
        /// parts exist. Calling it once the images are found sets the right image for the current
        /// enabled state.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            ImageControl = GetTemplateChild("ImageControl") as Image;
            HoverImageControl = GetTemplateChild("HoverImageControl") as Image;
            PressedImageControl = GetTemplateChild("PressedImageControl") as Image;
            DisabledImageControl = GetTemplateChild("DisabledImageControl") as Image;

            OnIsEnabledChanged();
        }

        /// <summary>
        /// Each brush is captured only while its field is still null. If Background or Foreground
        /// is null at the first call, the field stays null and the capture is tried again on the
        /// next mouse event.
        /// </summary>
        private void SetDefaultBrushes()
        {
            if (normalBackground == null)
            {
                normalBackground = Background;
            }
            if (normalForeground == null)
            {
                normalForeground = Foreground;
            }
        }

        /// <summary>
        /// A disabled button ignores mouse-enter, so it never gets hover brushes or images.
        /// IsHovering is set before the brushes change, so anything bound to it sees the state
        /// first.
        /// </summary>
        void BetterButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!IsEnabled) { return; }
            
            IsHovering = true;

            SetDefaultBrushes();

            if (HoverBackground != null)
            {
                Background = HoverBackground;
            }
            if (HoverForeground != null)
            {
                Foreground = HoverForeground;
            }

            if (ImageControl != null && HoverImageSource != null)
            {
                ImageControl.Visibility = Visibility.Hidden;
                HoverImageControl.Visibility = Visibility.Visible;
                PressedImageControl.Visibility = Visibility.Hidden;
                DisabledImageControl.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// The method returns early only when the button is both disabled and not hovering. If the
        /// button was disabled while the pointer was over it, IsHovering is still true, so the
        /// hover look is still undone.
        /// </summary>
        void BetterButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!IsEnabled && !IsHovering) { return; }

            IsHovering = false;

            SetDefaultBrushes();

            if (HoverBackground != null)
            {
                Background = normalBackground;
            }
            if (HoverForeground != null)
            {
                Foreground = normalForeground;
            }

            if (ImageControl != null && HoverImageSource != null)
            {
                ImageControl.Visibility = Visibility.Visible;
                HoverImageControl.Visibility = Visibility.Hidden;
                PressedImageControl.Visibility = Visibility.Hidden;
                DisabledImageControl.Visibility = Visibility.Hidden;
            }
            // Example: the button is hovered, then disabled, which shows the disabled image, then
            // the mouse leaves. The lines above show the normal image again, and this call puts
            // the disabled image back.
            if (!IsEnabled)
            {
                OnIsEnabledChanged();
            }
        }

        /// <summary>
        /// Unlike MouseEnter, this handler has no IsEnabled check. The pressed brushes and image
        /// replace whatever is showing, including the hover look.
        /// </summary>
        void BetterButton_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SetDefaultBrushes();

            if (PressedBackground != null)
            {
                Background = PressedBackground;
            }
            if (PressedForeground != null)
            {
                Foreground = PressedForeground;
            }

            if (ImageControl != null && PressedImageSource != null)
            {
                ImageControl.Visibility = Visibility.Hidden;
                HoverImageControl.Visibility = Visibility.Hidden;
                PressedImageControl.Visibility = Visibility.Visible;
                DisabledImageControl.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// The release restores the normal brushes and image, not the hover ones, even when the
        /// pointer is still over the button. The hover look returns only on the next MouseEnter.
        /// </summary>
        void BetterButton_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SetDefaultBrushes();

            if (PressedBackground != null)
            {
                Background = normalBackground;
            }
            if (PressedForeground != null)
            {
                Foreground = normalForeground;
            }

            if (ImageControl != null && PressedImageSource != null)
            {
                ImageControl.Visibility = Visibility.Visible;
                HoverImageControl.Visibility = Visibility.Hidden;
                PressedImageControl.Visibility = Visibility.Hidden;
                DisabledImageControl.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Forwards to OnIsEnabledChanged, which OnApplyTemplate and MouseLeave also call without
        /// event arguments.
        /// </summary>
        void BetterButton_IsEnabledChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            OnIsEnabledChanged();
        }

        /// <summary>
        /// Brushes are not touched here. Nothing happens unless ImageControl exists and
        /// DisabledImageSource is set. Enabling shows the normal image and disabling shows the
        /// disabled image, whatever hover or pressed image was showing before.
        /// </summary>
        void OnIsEnabledChanged()
        {
            if (ImageControl != null && DisabledImageSource != null)
            {
                if (IsEnabled)
                {
                    ImageControl.Visibility = Visibility.Visible;
                    HoverImageControl.Visibility = Visibility.Hidden;
                    PressedImageControl.Visibility = Visibility.Hidden;
                    DisabledImageControl.Visibility = Visibility.Hidden;
                }
                else
                {
                    ImageControl.Visibility = Visibility.Hidden;
                    HoverImageControl.Visibility = Visibility.Hidden;
                    PressedImageControl.Visibility = Visibility.Hidden;
                    DisabledImageControl.Visibility = Visibility.Visible;
                }
            }
        }

        #region Properties

        public bool IsHovering
        {
            get { return (bool)GetValue(IsHoveringProperty); }
            private set { SetValue(IsHoveringKey, value); }
        }

        public Thickness ContentMargin
        {
            get { return (Thickness)GetValue(ContentMarginProperty); }
            set { SetValue(ContentMarginProperty, value); }
        }

        public Thickness IconMargin
        {
            get { return (Thickness)GetValue(IconMarginProperty); }
            set { SetValue(IconMarginProperty, value); }
        }

        public Brush HoverBackground
        {
            get { return (Brush)GetValue(HoverBackgroundProperty); }
            set { SetValue(HoverBackgroundProperty, value); }
        }

        public Brush HoverForeground
        {
            get { return (Brush)GetValue(HoverForegroundProperty); }
            set { SetValue(HoverForegroundProperty, value); }
        }

        public Brush PressedBackground
        {
            get { return (Brush)GetValue(PressedBackgroundProperty); }
            set { SetValue(PressedBackgroundProperty, value); }
        }

        public Brush PressedForeground
        {
            get { return (Brush)GetValue(PressedForegroundProperty); }
            set { SetValue(PressedForegroundProperty, value); }
        }

        public ImageSource ImageSource
        {
            get { return (ImageSource)GetValue(ImageSourceProperty); }
            set { SetValue(ImageSourceProperty, value); }
        }

        public ImageSource HoverImageSource
        {
            get { return (ImageSource)GetValue(HoverImageSourceProperty); }
            set { SetValue(HoverImageSourceProperty, value); }
        }

        public ImageSource PressedImageSource
        {
            get { return (ImageSource)GetValue(PressedImageSourceProperty); }
            set { SetValue(PressedImageSourceProperty, value); }
        }

        public ImageSource DisabledImageSource
        {
            get { return (ImageSource)GetValue(DisabledImageSourceProperty); }
            set { SetValue(DisabledImageSourceProperty, value); }
        }

        public Stretch ImageStretch
        {
            get { return (Stretch)GetValue(ImageStretchProperty); }
            set { SetValue(ImageStretchProperty, value); }
        }

        public double ImageWidth
        {
            get { return (double)GetValue(ImageWidthProperty); }
            set { SetValue(ImageWidthProperty, value); }
        }

        public double ImageHeight
        {
            get { return (double)GetValue(ImageHeightProperty); }
            set { SetValue(ImageHeightProperty, value); }
        }

        public CornerRadius CornerRadius
        {
            get { return (CornerRadius)GetValue(CornerRadiusProperty); }
            set { SetValue(CornerRadiusProperty, value); }
        }

        #endregion
    }
}
