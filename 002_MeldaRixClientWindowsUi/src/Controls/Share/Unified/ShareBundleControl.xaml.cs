/*
 * Shows a share bundle and, when unloaded, asks its ShareBundleControlViewModel to Cleanup. Any
 * other DataContext type is left alone.
 */
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using System.Windows;
using System.Windows.Controls;


namespace MeldaRix.Client.Windows.Ui.Controls.Share.Unified
{
    public partial class ShareBundleControl : UserControl
    {
        public ShareBundleControl()
        {
            InitializeComponent();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is ShareBundleControlViewModel viewModel)
            {
                viewModel.Cleanup();
            }
        }
    }
}
