/*
 * Toggle switch built on a slider, with IsChecked as its two-way bindable state and a slider value
 * of .5 or more read as checked. A derived class loads its XAML and assigns Slider and SliderName,
 * and the Loaded handler then attaches to the slider and its template thumb. Clicks, drags and
 * value changes set IsChecked, and every IsChecked change calls AnimateSlider to play the slide-up
 * or slide-down storyboard. The isInternal flag stays set while a storyboard runs and while
 * ValueChanged writes IsChecked, so input in that time is ignored. Animation_OnCompleted clears
 * the flag and animates again if the state moved meanwhile.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Animation;
using MeldaRix.Client.Windows.Ui.Controls.Automation.Unified;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl {
	/// <summary>
	/// Interaction logic for BetterToggleSwitchLableRight.xaml
	/// </summary>
	public class BetterToggleSwitchBase : UserControl {
		
		private Thumb thumb = null;
		/// <summary>
		/// Re-entry guard: it is true from the start of a storyboard until Animation_OnCompleted,
		/// and while ValueChanged writes IsChecked.
		/// </summary>
		private bool isInternal = false;
		protected BetterSlider Slider;
		protected TextBlock SliderName;

		public static readonly DependencyProperty IsCheckedProperty = DependencyProperty.Register("IsChecked", typeof(bool), typeof(BetterToggleSwitchBase), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, IsChecked_Changed));
		public static readonly DependencyProperty HeaderProperty = DependencyProperty.Register("Header", typeof(string), typeof(BetterToggleSwitchBase), new PropertyMetadata(""));
		public static readonly DependencyProperty ShowInfoIconProperty = DependencyProperty.Register("ShowInfoIcon", typeof(bool), typeof(BetterToggleSwitchBase), new PropertyMetadata(false));
		public static readonly DependencyProperty InfoIconToolTipProperty = DependencyProperty.Register("InfoIconToolTip", typeof(string), typeof(BetterToggleSwitchBase), new PropertyMetadata(string.Empty));

		public BetterToggleSwitchBase() {
		}

		public void BetterToggleSwitch_OnLoaded(object sender, RoutedEventArgs e) {
			
			Slider.ValueChanged += InternalSlider_ValueChanged;
			// Unhooks the previous thumb before looking it up again, so a repeated Loaded does not
			// subscribe twice to the same thumb.
			if (this.thumb != null) {
				this.thumb.MouseEnter -= this.Thumb_MouseEnter;
				this.thumb.DragCompleted -= this.Thumb_DragCompleted;
			}

			// If the template has no PART_Track, thumb stays null and the click, drag and value
			// handlers do nothing.
			this.thumb = (Slider.Template.FindName("PART_Track", Slider) as Track)?.Thumb;
			if (this.thumb != null) {
				this.thumb.MouseEnter += this.Thumb_MouseEnter;
				this.thumb.DragCompleted += this.Thumb_DragCompleted;
			}
		}

		public void InternalSlider_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e) {
			if (this.isInternal) {
				return;
			}
			// Flips the state only for a plain click; a finished drag is handled by
			// Thumb_DragCompleted instead.
			if (this.thumb != null && !this.thumb.IsDragging) {
				this.IsChecked=this.IsChecked==false;
			}
		}
		public void InternalSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) {
			if (this.thumb != null && !this.thumb.IsDragging == true && !this.isInternal) {
				this.isInternal = true;
				// A value of 0.7 gives true and 0.3 gives false. Because isInternal is set here,
				// the resulting AnimateSlider call returns at once.
				this.IsChecked = Slider.Value >= .5; 
				this.isInternal = false;
			}
		}

		public void Thumb_DragCompleted(object sender, System.Windows.Controls.Primitives.DragCompletedEventArgs e) {
			if (this.isInternal) {
				return;
			}
			// A drag with no horizontal movement is treated as a click and flips the state.
			if (e.HorizontalChange == 0) {
				this.IsChecked=this.IsChecked==false;
			} else {
				// tempCheck is true when the drag ended on the side IsChecked already has. For
				// example, if the switch is checked and is dragged to 0.8, setting IsChecked
				// raises no change, so the slide is started here to finish the move.
				var tempCheck = Slider.Value >= .5 == this.IsChecked;
				this.IsChecked = Slider.Value >= .5;
				if (tempCheck) {
					this.AnimateSlider();
				}
			}
		}
		public void Thumb_MouseEnter(object sender, MouseEventArgs e) {
			// Re-raises a left-button press on the thumb when the mouse enters it with the button
			// already held.
			if (e.LeftButton == MouseButtonState.Pressed) {
				var eventArg = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Left) {
					RoutedEvent = MouseLeftButtonDownEvent
				};
				(sender as Thumb)?.RaiseEvent(eventArg);
			}
		}
	
		/// <summary>
		/// A change of IsChecked made while the slide ran was ignored, so it is animated now.
		/// </summary>
		public void Animation_OnCompleted(object sender, EventArgs e) {
			this.isInternal = false;
			if (Slider.Value >= .5 != this.IsChecked) {
				this.AnimateSlider();
			}
		}
		
		public void AnimateSlider() {
			if (this.isInternal) { 
				return; 
			}
			// Stays true until Animation_OnCompleted runs. Any state change made in between is
			// picked up there.
			this.isInternal = true;
			if (IsChecked == true) {
				// SnapshotAndReplace makes the new storyboard take over from one that is still
				// running.
				this.BeginStoryboard(this.FindResource("SlideUpAnimation") as Storyboard, HandoffBehavior.SnapshotAndReplace, true);
			} else {
				this.BeginStoryboard(this.FindResource("SlideDownAnimation") as Storyboard, HandoffBehavior.SnapshotAndReplace, true);
			}
		}

		public bool IsChecked
		{
			get => (bool)GetValue(IsCheckedProperty);
			set => SetValue(IsCheckedProperty, value);
		}

		/// <summary>
		/// Every change of IsChecked, including one that arrives through a binding, goes through
		/// AnimateSlider.
		/// </summary>
		public static void IsChecked_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e) { ((BetterToggleSwitchBase)d).AnimateSlider(); }
		
		public String Header { get => (string)GetValue(HeaderProperty); set => SetValue(HeaderProperty, value); }
		
		public bool ShowInfoIcon { get => (bool)GetValue(ShowInfoIconProperty); set => SetValue(ShowInfoIconProperty, value); }
		
		public String InfoIconToolTip { get => (string)GetValue(InfoIconToolTipProperty); set => SetValue(InfoIconToolTipProperty, value); }

		public double TextMaxWidth {
			// Depends on SliderName, which stays null until a derived constructor sets it.
			get => SliderName.MaxWidth;
			set => SliderName.MaxWidth = value;
		}
	}

	public partial class BetterToggleSwitchLableRight: BetterToggleSwitchBase {
		public BetterToggleSwitchLableRight() {
			InitializeComponent();
			// Assigned after InitializeComponent because the named elements exist only from then
			// on.
			Slider = InternalSlider; 
			SliderName = PromptTextBlock; 
		}
		
		protected override System.Windows.Automation.Peers.AutomationPeer OnCreateAutomationPeer() {
			return new BetterToggleSwitchLabelRightAutomationPeer(this);
		}
	}
}
