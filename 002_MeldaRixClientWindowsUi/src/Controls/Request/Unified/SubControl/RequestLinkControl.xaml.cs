/*
 * Lets the link request view model open and close a modal options window without referring to
 * window types itself. When DataContext changes, the control passes two of its own methods to the
 * view model as delegates. The control keeps the window it last opened so the close delegate can
 * act on it. Unloading is reported to the view model.
 */
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified.SubControl;
using MeldaRix.Client.Windows.Ui.Windows.Request.Unified;

namespace MeldaRix.Client.Windows.Ui.Controls.Request.Unified.SubControl
{
    /// <summary>
    ///     Interaction logic for RequestLinkControl.xaml
    /// </summary>
    public partial class RequestLinkControl : UserControl
    {
        /// <summary>
        /// Holds the window most recently opened by ShowOptionsDialog; it is null until the first
        /// open.
        /// </summary>
        private RequestLinkOptionsWindow requestLinkOptionsWindow;

        public RequestLinkControl()
        {
            InitializeComponent();
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext is RequestLinkControlViewModel viewModel)
            {
                // These delegates are set only when the new DataContext is a
                // RequestLinkControlViewModel.
                viewModel.ShowOptionsDialog = ShowOptionsDialog;
                viewModel.CloseOptionsDialog = CloseOptionsDialog;
            }
        }

        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (DataContext is RequestLinkControlViewModel viewModel) viewModel.OnUnloaded();
        }

        private void ShowOptionsDialog(RequestLinkOptionsWindowViewModel viewModel)
        {
            var owner = Window.GetWindow(this);
            requestLinkOptionsWindow = new RequestLinkOptionsWindow(viewModel);
            requestLinkOptionsWindow.Owner = owner;
            // ShowDialog blocks here until the options window closes.
            requestLinkOptionsWindow.ShowDialog();
        }

        private void CloseOptionsDialog(bool dialogResult)
        {
            // Does nothing when no options window has been opened yet.
            if (requestLinkOptionsWindow == null) return;

            try
            {
                requestLinkOptionsWindow.DialogResult = dialogResult;
            }
            catch
            {
                // WPF throws when DialogResult is set on a window that is not shown modally, so in
                // that case the window is closed directly.
                requestLinkOptionsWindow.Close();
            }
        }
    }
}
