/*
 * Shows a selection summary for a bound list: it hides itself when the list is null or empty, and
 * otherwise shows the item count and a singular or plural caption. One refresh routine recomputes
 * visibility, SelectedCount and SelectionDisplayText. It runs when the template is applied, when
 * SelectedItems is replaced, and on each CollectionChanged event of a list that implements
 * INotifyCollectionChanged. The subscription to that event moves from the old list to the new one
 * when the property changes, is dropped on Unloaded and is made again on Loaded. A list without
 * change notification is therefore read only at those moments, not when its items change.
 */
using System.Collections;
using System.Collections.Specialized;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MeldaRix.Client.Windows.Ui.Resources;


namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class SelectionIndicatorControl : ContentControl
    {

        /// <summary>
        /// The change callback keeps the CollectionChanged subscription on whichever list is
        /// currently assigned.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsProperty = DependencyProperty.Register(nameof(SelectedItems), typeof(IList), typeof(SelectionIndicatorControl), new PropertyMetadata(null, SelectedItems_Changed));
        /// <summary>
        /// The count is stored as a preformatted string, starting at "0", so the template can show
        /// it without a converter.
        /// </summary>
        public static readonly DependencyProperty SelectedCountProperty = DependencyProperty.Register(nameof(SelectedCount), typeof(string), typeof(SelectionIndicatorControl), new PropertyMetadata("0"));
        /// <summary>
        /// The default captions come from the app resources and can be overridden per instance.
        /// </summary>
        public static readonly DependencyProperty SelectedItemsTextProperty = DependencyProperty.Register(nameof(SelectedItemsText), typeof(string), typeof(SelectionIndicatorControl), new PropertyMetadata(AppResources.Selection_Multiple));
        public static readonly DependencyProperty SelectedItemTextProperty = DependencyProperty.Register(nameof(SelectedItemText), typeof(string), typeof(SelectionIndicatorControl), new PropertyMetadata(AppResources.Selection_Single));
        public static readonly DependencyProperty SelectionDisplayTextProperty = DependencyProperty.Register(nameof(SelectionDisplayText), typeof(string), typeof(SelectionIndicatorControl), new PropertyMetadata(null));
        public static readonly DependencyProperty IndicatorBrushProperty = DependencyProperty.Register(nameof(IndicatorBrush), typeof(Brush), typeof(SelectionIndicatorControl), new PropertyMetadata(null));

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            // The handler ignores its arguments, so it is called directly with null to set the
            // first state before any collection event arrives.
            SelectionIndicatorControl_CollectionChanged(this, null);

            Loaded += OnLoaded;
            Unloaded += SelectionIndicatorControl_Unloaded;
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            var notifyCollectionChanged = SelectedItems as INotifyCollectionChanged;

            if (notifyCollectionChanged != null)
            {
                // Removing before adding keeps exactly one subscription when Loaded fires again,
                // or when SelectedItems_Changed has already subscribed.
                notifyCollectionChanged.CollectionChanged -= SelectionIndicatorControl_CollectionChanged;
                notifyCollectionChanged.CollectionChanged += SelectionIndicatorControl_CollectionChanged;
            }
        }

        private void SelectionIndicatorControl_Unloaded(object sender, RoutedEventArgs e)
        {
            var notifyCollectionChanged = SelectedItems as INotifyCollectionChanged;
            if (notifyCollectionChanged != null)
            {
                // Once unloaded, changes to the list no longer reach this control, and its visible
                // state is rebuilt by the next change or by the property callback.
                notifyCollectionChanged.CollectionChanged -= SelectionIndicatorControl_CollectionChanged;
            }
        }

        private void SelectionIndicatorControl_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (SelectedItems == null || SelectedItems.Count == 0)
            {
                // Hidden, unlike Collapsed, keeps the control's layout space, so nearby elements
                // do not shift as the selection empties and fills.
                Visibility = Visibility.Hidden;
                return;
            }

            Visibility = Visibility.Visible;

            // N0 formats the count with no decimals and the current culture's group separator,
            // e.g. 1234 becomes "1,234" in en-US.
            SelectedCount = $"{SelectedItems.Count:N0}";

            // For example, 3 items show SelectedItemsText, and exactly 1 item shows
            // SelectedItemText.
            if (SelectedItems.Count > 1)
            {
                SelectionDisplayText = SelectedItemsText;
            }
            else
            {
                SelectionDisplayText = SelectedItemText;
            }
        }

        public IList SelectedItems
        {
            get { return (IList)GetValue(SelectedItemsProperty); }
            set { SetValue(SelectedItemsProperty, value); }
        }

        private static void SelectedItems_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var that = (SelectionIndicatorControl)d;

            if (e.OldValue is INotifyCollectionChanged)
            {
                ((INotifyCollectionChanged)e.OldValue).CollectionChanged -= that.SelectionIndicatorControl_CollectionChanged;
            }

            if (e.NewValue is INotifyCollectionChanged)
            {
                ((INotifyCollectionChanged)e.NewValue).CollectionChanged -= that.SelectionIndicatorControl_CollectionChanged;
                ((INotifyCollectionChanged)e.NewValue).CollectionChanged += that.SelectionIndicatorControl_CollectionChanged;
            }

            // The refresh runs even when the new value is null or does not raise change events, so
            // the display always matches the assigned list.
            that.SelectionIndicatorControl_CollectionChanged(that, null);
        }

        public string SelectedCount
        {
            get { return (string)GetValue(SelectedCountProperty); }
            // The private setter keeps this derived value under the control's own control, while
            // bindings can still read it.
            private set { SetValue(SelectedCountProperty, value); }
        }

        public string SelectedItemsText
        {
            get { return (string)GetValue(SelectedItemsTextProperty); }
            set { SetValue(SelectedItemsTextProperty, value); }
        }

        public string SelectedItemText
        {
            get { return (string)GetValue(SelectedItemTextProperty); }
            set { SetValue(SelectedItemTextProperty, value); }
        }

        public string SelectionDisplayText
        {
            get { return (string)GetValue(SelectionDisplayTextProperty); }
            private set { SetValue(SelectionDisplayTextProperty, value); }
        }

        public Brush IndicatorBrush
        {
            get { return (Brush)GetValue(IndicatorBrushProperty); }
            set { SetValue(IndicatorBrushProperty, value); }
        }

    }
}
