/*
 * Wraps a list control: it re-raises the list's selection changes with itself as sender and
 * exposes the list's SelectedItems. When loaded it passes the list to GridView.Initialize, and
 * when unloaded it unregisters itself from Ioc.Messenger.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls {
    /// <summary>
    /// Interaction logic for OakwoodVersionsListControl.xaml
    /// </summary>
    public partial class OakwoodVersionsListControl : UserControl
    {
        public OakwoodVersionsListControl()
        {
            // Load and unload handlers are attached before InitializeComponent runs.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            InitializeComponent();
        }

        /// <summary>
        /// Re-raises the inner list's event so subscribers see this control as the sender.
        /// </summary>
        private void ListControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SelectionChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Live selection of the inner list, not a copy.
        /// </summary>
        public IList SelectedItems => ListControl.SelectedItems;

        public event SelectionChangedEventHandler SelectionChanged;

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            GridView.Initialize(ListControl);
        }

        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // Drops every messenger registration held for this control when it leaves the visual
            // tree.
            Ioc.Messenger.Unregister(this);
        }
    }
}
