/*
 * Makes a slider act as a toggle switch, keeping the IsChecked dependency property and the slider
 * position in step both ways. Any change to IsChecked runs a storyboard that slides the thumb to
 * the matching end, while clicks and finished drags on the slider set IsChecked. The shared
 * isInternal flag is raised while a storyboard runs or while a slider value is mapped to
 * IsChecked. Handlers that see it do nothing, so neither direction retriggers the other.
 */
using MeldaRix.Client.Windows.Ui.Controls.Automation;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public partial class BetterToggleSwitch
    {
        #region Public Properties
        /// <summary>
        /// Binds two-way by default, so a plain binding in markup writes the user's toggles back to
        /// the source; IsChecked_Changed runs on every change.
        /// </summary>
        public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool), typeof(BetterToggleSwitch), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, IsChecked_Changed));

        public bool IsChecked
        {
            get => (bool)GetValue(IsCheckedProperty);
            set => SetValue(IsCheckedProperty, value);
        }

        public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(string), typeof(BetterToggleSwitch), new PropertyMetadata(""));

        public string Header
        {
            get => (string)GetValue(HeaderProperty);
            set => SetValue(HeaderProperty, value);
        }

        public static readonly DependencyProperty ShowInfoIconProperty = DependencyProperty.Register("ShowInfoIcon", typeof(bool), typeof(BetterToggleSwitch), new PropertyMetadata(false));

        public bool ShowInfoIcon
        {
            get => (bool)GetValue(ShowInfoIconProperty);
            set => SetValue(ShowInfoIconProperty, value);
        }

        public static readonly DependencyProperty InfoIconToolTipProperty = DependencyProperty.Register("InfoIconToolTip", typeof(string), typeof(BetterToggleSwitch), new PropertyMetadata(string.Empty));

        public string InfoIconToolTip
        {
            get => (string)GetValue(InfoIconToolTipProperty);
            set => SetValue(InfoIconToolTipProperty, value);
        }

        public double TextMaxWidth
        {
            get => PromptTextBlock.MaxWidth;
            set => PromptTextBlock.MaxWidth = value;
        }
        #endregion

        #region Private Properties
        /// <summary>
        /// Taken from the slider template's PART_Track on each Loaded; while it is null, the click
        /// and value handlers do nothing.
        /// </summary>
        private Thumb thumb;
        private bool isInternal;
        #endregion

        #region Life Cycle
        public BetterToggleSwitch()
        {
            InitializeComponent();
        }
        #endregion

        #region Event Handlers
        protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer()
        {
            return new BetterToggleSwitchAutomationPeer(this);
        }
        private void BetterToggleSwitch_OnLoaded(object sender, RoutedEventArgs e) {
            InternalSlider.ValueChanged += InternalSlider_ValueChanged;
            if (thumb != null) {
                thumb.MouseEnter -= Thumb_MouseEnter;
                thumb.DragCompleted -= Thumb_DragCompleted;
            }
            thumb = (InternalSlider.Template.FindName("PART_Track", InternalSlider) as Track)?.Thumb;
            if (thumb != null) {
                thumb.MouseEnter += Thumb_MouseEnter;
                thumb.DragCompleted += Thumb_DragCompleted;
            }
        }


        private void InternalSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
            if (isInternal) {
                return;
            }

            // A press released while dragging is left to Thumb_DragCompleted, so one gesture is
            // not counted twice.
            if (thumb != null && !thumb.IsDragging) {
                IsChecked = !IsChecked;
            }
        }

        private void InternalSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
            // Ignored during a drag or an animation; otherwise a value of 0.7, for example, sets
            // IsChecked true, with isInternal held so the callback's AnimateSlider returns at
            // once.
            if (thumb != null && !thumb.IsDragging && !isInternal) {
                isInternal = true;
                IsChecked = InternalSlider.Value >= .5;
                isInternal = false;
            }
        }

        private void Thumb_DragCompleted(object sender, DragCompletedEventArgs e) {
            if (isInternal) {
                return;
            }
            // A drag with no horizontal movement counts as a click and toggles.
            if (e.HorizontalChange == 0) {
                IsChecked = !IsChecked;
            }
            else
            {
                // If the drop side already matches IsChecked, the set changes nothing and fires no
                // callback, so AnimateSlider is called to snap the thumb back. Example: IsChecked
                // true and released at 0.7 gives true, running SlideUpAnimation; released at 0.3,
                // IsChecked becomes false and the callback animates.
                var wantsAnimationToNewState = (InternalSlider.Value >=  .5) == IsChecked;
                IsChecked = InternalSlider.Value >=  .5;
                if (wantsAnimationToNewState)
                {
                    AnimateSlider();
                }
            }
        }

        private void Thumb_MouseEnter(object sender, MouseEventArgs e) {
            // When the pointer moves onto the thumb with the left button already down, a
            // left-button-down is raised on the thumb so it responds as if pressed there.
            if (e.LeftButton == MouseButtonState.Pressed) {
                var args = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left) { RoutedEvent = MouseLeftButtonDownEvent };
                (sender as Thumb)?.RaiseEvent(args);

            }
        }

        private static void IsChecked_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            ((BetterToggleSwitch)d).AnimateSlider();
        }

        /// <summary>
        /// Serves both storyboards. Until one finishes, further AnimateSlider calls are ignored; a
        /// change of IsChecked made meanwhile is animated once it finishes.
        /// </summary>
        private void Animation_OnCompleted(object sender, EventArgs e) {
            isInternal = false;
            if ((InternalSlider.Value >= .5) != IsChecked) {
                AnimateSlider();
            }
        }
        #endregion

        #region Public Methods
        /// <summary>
        /// Ignored while isInternal is set; Animation_OnCompleted clears it and animates any change
        /// missed meanwhile. SnapshotAndReplace starts the slide from the thumb's current animated
        /// position.
        /// </summary>
        public void AnimateSlider() {
            if (isInternal) {
                return;
            }
            isInternal = true;
            if (IsChecked) {
                BeginStoryboard((Storyboard)FindResource("SlideUpAnimation"), HandoffBehavior.SnapshotAndReplace, true);
            }
            else {
                BeginStoryboard((Storyboard)FindResource("SlideDownAnimation"), HandoffBehavior.SnapshotAndReplace, true);
            }
        }
        #endregion
    }
}
