/*
 * Code-behind for the get-link request view, which forwards size changes from the link info panel
 * to its own event and tells its view model when it is unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified.SubControl;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Controls.Request.Unified
{
    /// <summary>
    ///     Interaction logic for RequestGetLinkControl.xaml
    /// </summary>
    public partial class RequestGetLinkControl
    {
        public RequestGetLinkControl()
        {
            InitializeComponent();
        }

        private void LinkControl_InfoPanelSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Passes the original sender and arguments on unchanged; nothing happens when no
            // handler is attached.
            LinkInfoPanelSizeChanged?.Invoke(sender, e);
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Only a RequestGetLinkControlViewModel receives OnUnloaded.
            if (DataContext is RequestGetLinkControlViewModel viewModel) viewModel.OnUnloaded();
        }

        public event SizeChangedEventHandler LinkInfoPanelSizeChanged;
    }
}
