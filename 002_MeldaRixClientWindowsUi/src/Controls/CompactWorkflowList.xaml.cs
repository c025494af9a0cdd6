/*
 * Wraps a list control, forwarding ItemsSource, selection and the scroll events of the list's
 * inner ScrollViewer. Load runs a one-time setup after a short delay. If no ScrollViewer is found
 * yet, it clears its flag so a later call tries again.
 */
using MeldaRix.Client.Windows.Ui.Extensions;
using System.Collections;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public partial class CompactWorkflowList
    {
        private bool loaded = false;

        #region Public Static Properties
        public static readonly DependencyProperty ItemsSourceProperty = DependencyProperty.Register("ItemsSource", typeof(IEnumerable), typeof(CompactWorkflowList), new PropertyMetadata(null, ItemsSource_Changed));
        #endregion

        public event System.EventHandler<ScrollChangedEventArgs> ScrollChanged;
        public CompactWorkflowList()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Re-raises the event with the ScrollViewer as sender.
        /// </summary>
        private void Scroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            ScrollChanged?.Invoke(sender, e);
        }

        public async Task Load()
        {
            if (loaded)
            {
                return;
            }
            // Set before the await so a second call made during the delay returns at once.
            loaded = true;
            // Yields for ten milliseconds before the visual tree is searched.
            await Task.Delay(10);
            CompactGridView.Initialize(ListControl);
            var scroller = ListControl.FindVisualChild<ScrollViewer>();
            if (scroller != null)
            {
                // Removing before adding keeps a single subscription on this scroller if Load runs
                // again.
                scroller.ScrollChanged -= Scroller_ScrollChanged;
                scroller.ScrollChanged += Scroller_ScrollChanged;
            }
            else 
            {
                // CompactGridView.Initialize has already run and will run again on the retry.
                loaded = false;
            }
        }

        public IList SelectedItems => ListControl.SelectedItems;

        public object SelectedItem
        {
            get => ListControl.SelectedItem;
            set => ListControl.SelectedItem = value;
        }
        #region Properties
        #region Public
        /// <summary>
        /// Gets and sets the <see cref="ItemsSourceProperty"/> for an instance of <see cref="CompactWorkflowList"/>
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return (IEnumerable)GetValue(ItemsSourceProperty); }
            set { SetValue(ItemsSourceProperty, value); }
        }
        #endregion
        #endregion

        /// <summary>
        /// Passes the new value straight to the inner list, so setting null clears it.
        /// </summary>
        private static void ItemsSource_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((CompactWorkflowList)d).ListControl.ItemsSource = (IEnumerable)e.NewValue;
        }
    }
}
