/*
 * Shows the transfer queue bound to a TransfersViewModel taken from the service locator. A double
 * click opens the selected item, and mouse wheel scrolling over the list is passed on to
 * ScrollContainer.
 */
using MeldaRix.Client.Windows.Ui.ViewModels;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public partial class TransferQueueControl : UserControl
    {
        public TransferQueueControl()
        {
            this.InitializeComponent();

            this.ViewModel = Ioc.ServiceLocator.GetInstance<TransfersViewModel>();
        }

        public TransfersViewModel ViewModel
        {
            get => DataContext as TransfersViewModel;
            set => DataContext = value;
        }

        private async void Items_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // The cast expects every list item to be a DashboardItemViewModel.
            var item = (DashboardItemViewModel)((ListBox)sender).SelectedItem;
            if (item != null)
            {
                await item.Open();
            }
        }

        private void ListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // The list's own wheel handling is suppressed and a copy of the event is raised on
            // ScrollContainer, so the outer container scrolls instead.
            e.Handled = true;
            var eventArg = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
            eventArg.RoutedEvent = UIElement.MouseWheelEvent;
            eventArg.Source = sender;

            ScrollContainer.RaiseEvent(eventArg);
        }
    }
}
