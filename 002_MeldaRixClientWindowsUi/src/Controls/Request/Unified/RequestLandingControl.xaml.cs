/*
 * Code-behind for the request landing view, which calls Cleanup on its view model when the control
 * is unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Controls.Request.Unified
{
    /// <summary>
    ///     Interaction logic for RequestLandingControl.xaml
    /// </summary>
    public partial class RequestLandingControl : UserControl
    {
        public RequestLandingControl()
        {
            InitializeComponent();
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            // Any other kind of DataContext is ignored on unload.
            if (DataContext is RequestLandingControlViewModel viewModel) viewModel.Cleanup();
        }
    }
}
