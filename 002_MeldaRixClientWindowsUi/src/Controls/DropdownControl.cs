/*
 * Implements a templated WPF dropdown in which a button or clickable container shows the selected
 * item and opens a popup holding a ListBox of the items. OnApplyTemplate looks up the named
 * template parts and wires their events. It binds the ListBox to this control's ItemsSource,
 * ItemTemplate and SelectedItem, and binds IsOpen two-way to the popup. Opening and closing go
 * through IsOpen, whose change callback plays a 200 ms flip of the expand button and suspends the
 * container's click handler until the close animation ends. Selecting an item, or releasing the
 * mouse over the list, closes the popup, and selection changes are re-raised from this control.
 */
namespace MeldaRix.Client.Windows.Ui.Controls
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Media.Animation;

    /// <summary>
    /// Each template part is optional: every handler and callback checks its field for null before
    /// use, so a template lacking a part just loses that behaviour.
    /// </summary>
    public class DropdownControl : Control
    {
        /// <summary>
        /// Binds two-way by default, so a plain binding on SelectedItem pushes the user's choice
        /// back to its source. Inside the template it is also the two-way target of the ListBox
        /// selection.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(DropdownControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Typed as object and passed on unchanged to the ListBox's ItemsSource by the binding made
        /// in OnApplyTemplate.
        /// </summary>
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(object), typeof(DropdownControl),
                new PropertyMetadata(null));

        public static readonly DependencyProperty ItemTemplateProperty =
            DependencyProperty.Register(nameof(ItemTemplate), typeof(DataTemplate), typeof(DropdownControl),
                                        new PropertyMetadata(null));

        public static readonly DependencyProperty SelectedItemValueProperty =
            DependencyProperty.Register(
                "SelectedItemValue",
                typeof(string),
                typeof(DropdownControl),
                new PropertyMetadata(string.Empty));

        /// <summary>
        /// Kept in step with the popup's IsOpen through the two-way binding made in
        /// OnApplyTemplate, so IsOpen_Changed reacts to changes from either side.
        /// </summary>
        public static readonly DependencyProperty IsOpenProperty =
            DependencyProperty.Register(nameof(IsOpen), typeof(bool),
                                        typeof(DropdownControl), new PropertyMetadata(false, IsOpen_Changed));

        /// <summary>
        /// LabelText, IsRequired, ShowHelp and HelpToolTip only store values for the template; no
        /// logic in this class reads them.
        /// </summary>
        public static readonly DependencyProperty LabelTextProperty =
            DependencyProperty.Register(
                "LabelText",
                typeof(string),
                typeof(DropdownControl),
                new PropertyMetadata(null));

        public static readonly DependencyProperty IsRequiredProperty =
            DependencyProperty.Register("IsRequired", typeof(bool),
                                        typeof(DropdownControl), new PropertyMetadata(false));

        /// <summary>
        /// Height and width default to 30 and 200; the class itself never reads them, so they
        /// matter only where a template binds to them.
        /// </summary>
        public static readonly DependencyProperty DropdownHeightProperty =
            DependencyProperty.Register("DropdownHeight", typeof(double),
                                        typeof(DropdownControl), new PropertyMetadata(30.0));

        public static readonly DependencyProperty DropdownWidthProperty =
            DependencyProperty.Register("DropdownWidth", typeof(double),
                                        typeof(DropdownControl), new PropertyMetadata(200.0));

        public static readonly DependencyProperty ShowHelpProperty =
            DependencyProperty.Register(
                "ShowHelp",
                typeof(bool),
                typeof(DropdownControl),
                new PropertyMetadata(false));

        public static readonly DependencyProperty HelpToolTipProperty =
            DependencyProperty.Register(
                "HelpToolTip",
                typeof(string),
                typeof(DropdownControl),
                new PropertyMetadata(null));

        /// <summary>
        /// Template parts are found by name in OnApplyTemplate and fetched with as, so each stays
        /// null when the template has no element of that name and type.
        /// </summary>
        protected BetterPopup ItemsPopup;

        protected BetterButton SelectedItemButton;
        protected DockPanel SelectedItemContainer;
        protected Button ExpandButton;
        protected ListBox Items;
        /// <summary>
        /// Both storyboards are created lazily on first use because they target ExpandButton, which
        /// exists only after the template has been applied.
        /// </summary>
        private Storyboard openStoryboard;
        private Storyboard closeStoryboard;
        /// <summary>
        /// Flips the expand button vertically as the popup opens, ScaleY from 1 to -1 in 200 ms.
        /// The target is fixed to whatever ExpandButton was at the first access.
        /// </summary>
        private Storyboard OpenStoryboard
        {
            get
            {
                if (this.openStoryboard == null)
                {
                    this.openStoryboard = new Storyboard();

                    DoubleAnimation rollupAnimation = new DoubleAnimation
                    {
                        From = 1,
                        To = -1,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };

                    Storyboard.SetTarget(rollupAnimation, this.ExpandButton);
                    // The property path expects the template to give ExpandButton a ScaleTransform
                    // as its RenderTransform.
                    Storyboard.SetTargetProperty(rollupAnimation, new PropertyPath("(UIElement.RenderTransform).(ScaleTransform.ScaleY)"));

                    this.openStoryboard.Children.Add(rollupAnimation);
                }

                return this.openStoryboard;
            }
        }

        /// <summary>
        /// Mirror of OpenStoryboard, ScaleY from -1 back to 1, plus a Completed handler that
        /// restores the container's click handler once the animation ends.
        /// </summary>
        private Storyboard CloseStoryboard
        {
            get
            {
                if (this.closeStoryboard == null)
                {
                    this.closeStoryboard = new Storyboard();

                    DoubleAnimation rollupAnimation = new DoubleAnimation
                    {
                        From = -1,
                        To = 1,
                        Duration = TimeSpan.FromMilliseconds(200)
                    };

                    Storyboard.SetTarget(rollupAnimation, this.ExpandButton);
                    Storyboard.SetTargetProperty(rollupAnimation, new PropertyPath("(UIElement.RenderTransform).(ScaleTransform.ScaleY)"));

                    this.closeStoryboard.Children.Add(rollupAnimation);

                    // Hooked inside the creation branch, so the cached storyboard gets this
                    // handler exactly once.
                    this.closeStoryboard.Completed += this.CloseStoryboard_Completed;
                }

                return this.closeStoryboard;
            }
        }

        /// <summary>
        /// Re-attaches the container's mouse-up handler that IsOpen_Changed removed on open.
        /// IsOpen_Changed also calls this directly when there is no ExpandButton to animate.
        /// </summary>
        private void CloseStoryboard_Completed(object sender, EventArgs e)
        {
            if (this.SelectedItemContainer != null)
            {
                // Removing before adding keeps exactly one subscription even when the handler is
                // still attached.
                this.SelectedItemContainer.MouseLeftButtonUp -= this.DockPanel_MouseLeftButtonUp;
                this.SelectedItemContainer.MouseLeftButtonUp += this.DockPanel_MouseLeftButtonUp;
            }
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            this.ItemsPopup = this.GetTemplateChild("ItemsPopup") as BetterPopup;
            if (this.ItemsPopup != null)
            {
                // Setting this binding replaces any binding or local value a consumer put on
                // IsOpen, which leaves the popup as the holder of that state.
                this.SetBinding(IsOpenProperty, new System.Windows.Data.Binding("IsOpen") { Source = this.ItemsPopup, Mode = System.Windows.Data.BindingMode.TwoWay });
                this.ItemsPopup.Opened += this.ItemsPopup_Opened;
                this.ItemsPopup.Closed += this.ItemsPopup_Closed;
            }

            this.Items = this.GetTemplateChild("Items") as ListBox;
            if (this.Items != null)
            {
                this.Items.MouseLeftButtonUp += this.Items_MouseLeftButtonUp;
                this.Items.SelectionChanged += this.Items_SelectionChanged;
                // These bindings let consumers set ItemsSource and ItemTemplate on the dropdown
                // itself rather than on the template part.
                this.Items.SetBinding(ItemsControl.ItemsSourceProperty, new System.Windows.Data.Binding("ItemsSource") { Source = this });
                this.Items.SetBinding(ItemsControl.ItemTemplateProperty, new System.Windows.Data.Binding("ItemTemplate") { Source = this });
                // Selector.SelectedItem binds two-way by default. A pick in the list therefore
                // sets this control's SelectedItem, and a SelectedItem set from outside selects
                // the matching list entry.
                this.Items.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, new System.Windows.Data.Binding("SelectedItem") { Source = this });
            }

            this.SelectedItemButton = this.GetTemplateChild("SelectedItemButton") as BetterButton;
            if (this.SelectedItemButton != null)
            {
                // The selected-item button and the expand button share one handler, so clicking
                // either opens the popup; neither one closes it.
                this.SelectedItemButton.Click += this.ExpandButton_Click;
            }

            this.ExpandButton = this.GetTemplateChild("ExpandButton") as Button;
            if (this.ExpandButton != null)
            {
                this.ExpandButton.Click += this.ExpandButton_Click;
            }

            this.SelectedItemContainer = this.GetTemplateChild("Container") as DockPanel;
            if (this.SelectedItemContainer != null)
            {
                // IsOpen_Changed removes this subscription on open, and CloseStoryboard_Completed
                // restores it.
                this.SelectedItemContainer.MouseLeftButtonUp += this.DockPanel_MouseLeftButtonUp;
            }
        }

        /// <summary>
        /// Closes the popup on any left-button release over the list. This also covers clicking the
        /// item that is already selected, where SelectionChanged does not fire.
        /// </summary>
        private void Items_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this.ItemsPopup != null)
            {
                this.ItemsPopup.IsOpen = false;
            }
        }

        /// <summary>
        /// The animation kind set here stays in force for the next transition, so after a close the
        /// next opening slides.
        /// </summary>
        private void ItemsPopup_Opened(object sender, EventArgs e)
        {
            this.ItemsPopup.PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Fade;
        }

        private void ItemsPopup_Closed(object sender, EventArgs e)
        {
            this.ItemsPopup.PopupAnimation = System.Windows.Controls.Primitives.PopupAnimation.Slide;
        }

        /// <summary>
        /// Opens the popup when the selected-item area is clicked; it runs only while attached,
        /// which IsOpen_Changed and CloseStoryboard_Completed control.
        /// </summary>
        private void DockPanel_MouseLeftButtonUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (this.ItemsPopup != null)
            {
                this.ItemsPopup.IsOpen = true;
            }
        }

        private void ExpandButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.ItemsPopup != null)
            {
                this.ItemsPopup.IsOpen = true;
            }
        }

        /// <summary>
        /// Closes the popup whenever the list selection changes, whether by mouse, by keyboard or
        /// by a SelectedItem set through the binding, then re-raises the event.
        /// </summary>
        private void Items_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (this.ItemsPopup != null)
            {
                this.ItemsPopup.IsOpen = false;
            }

            // Re-raised with this control as sender but with the ListBox's original arguments,
            // including AddedItems and RemovedItems.
            this.SelectionChanged?.Invoke(this, e);
        }

        public event SelectionChangedEventHandler SelectionChanged;

        public object SelectedItem
        {
            get { return this.GetValue(SelectedItemProperty); }
            set { this.SetValue(SelectedItemProperty, value); }
        }

        public object ItemsSource
        {
            get { return this.GetValue(ItemsSourceProperty); }
            set { this.SetValue(ItemsSourceProperty, value); }
        }

        public DataTemplate ItemTemplate
        {
            get { return (DataTemplate)this.GetValue(ItemTemplateProperty); }
            set { this.SetValue(ItemTemplateProperty, value); }
        }

        public string SelectedItemValue
        {
            get { return (string)this.GetValue(SelectedItemValueProperty); }
            set { this.SetValue(SelectedItemValueProperty, value); }
        }

        public bool IsOpen
        {
            get { return (bool)this.GetValue(IsOpenProperty); }
            set { this.SetValue(IsOpenProperty, value); }
        }

        /// <summary>
        /// Runs whenever the popup opens or closes through the binding set in OnApplyTemplate. On
        /// open, the container's mouse-up handler is detached. CloseStoryboard_Completed attaches
        /// it again only after the 200 ms close animation ends, or at once when there is no
        /// ExpandButton to animate. In that window a mouse-up on the
        /// container cannot set IsOpen back to true.
        /// </summary>
        private static void IsOpen_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dropdown = d as DropdownControl;
            if (dropdown.IsOpen)
            {
                if (dropdown.ExpandButton != null)
                {
                    // The open animation has an explicit From value, so every open plays the flip
                    // from 1, wherever a running close animation had reached.
                    dropdown.OpenStoryboard.Begin();
                }

                if (dropdown.SelectedItemContainer != null)
                {
                    dropdown.SelectedItemContainer.MouseLeftButtonUp -= dropdown.DockPanel_MouseLeftButtonUp;
                }
            }
            else
            {
                if (dropdown.ExpandButton != null)
                {
                    dropdown.CloseStoryboard.Begin();
                }
                else
                {
                    dropdown.CloseStoryboard_Completed(dropdown, EventArgs.Empty);
                }
            }
        }

        public string LabelText
        {
            get { return (string)this.GetValue(LabelTextProperty); }
            set { this.SetValue(LabelTextProperty, value); }
        }

        public bool IsRequired
        {
            get { return (bool)this.GetValue(IsRequiredProperty); }
            set { this.SetValue(IsRequiredProperty, value); }
        }

        public double DropdownHeight
        {
            get { return (double)this.GetValue(DropdownHeightProperty); }
            set { this.SetValue(DropdownHeightProperty, value); }
        }

        public double DropdownWidth
        {
            get { return (double)this.GetValue(DropdownWidthProperty); }
            set { this.SetValue(DropdownWidthProperty, value); }
        }

        public bool ShowHelp
        {
            get { return (bool)this.GetValue(ShowHelpProperty); }
            set { this.SetValue(ShowHelpProperty, value); }
        }

        public string HelpToolTip
        {
            get { return (string)this.GetValue(HelpToolTipProperty); }
            set { this.SetValue(HelpToolTipProperty, value); }
        }
    }
}
