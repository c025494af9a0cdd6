/*
 * Shows one link of a share bundle. It re-raises info panel size changes as
 * LinkInfoPanelSizeChanged and calls OnUnloaded on its view model when the control is unloaded.
 */
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using System.Windows;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified
{
    public partial class ShareBundleLinkControl : UserControl
    {
        public ShareBundleLinkControl()
        {
            InitializeComponent();
        }

        private void LinkControl_InfoPanelSizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The inner sender and size args are passed through unchanged.
            LinkInfoPanelSizeChanged?.Invoke(sender, e);
        }

        public event SizeChangedEventHandler LinkInfoPanelSizeChanged;

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ShareBundleLinkControlViewModel viewModel)
            {
                viewModel.OnUnloaded();
            }
        }
    }
}
