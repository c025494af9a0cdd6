/*
 * Displays an update offer backed by an UpdateAvailableViewModel that serves as the DataContext.
 * When release notes are present, they are rendered as HTML in a web browser control. The window
 * closes when a CloseUpdateAvailableWindowMessage arrives. Any close, whether from the message or
 * from the user, runs the view model's CancelCommand.
 */
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class UpdateAvailableWindow : BaseWindow
    {
        protected override System.Windows.Controls.Grid BaseLayoutRoot => LayoutRoot;
        protected override AnalyticsPage Page => AnalyticsPage.None;
        public UpdateAvailableViewModel ViewModel { get => DataContext as UpdateAvailableViewModel; set => DataContext = value; }
        public UpdateAvailableWindow(UpdateAvailableViewModel viewModel)
        {
            InitializeComponent();
            Name = nameof(UpdateAvailableWindow);
            // Runs on every close, including one triggered by the close message, so CancelCommand
            // executes even after the view model has asked for the window to close.
            Closing += (_, __) => { ViewModel.CancelCommand.Execute(); };
            Load(viewModel);
        }

        private void Load(UpdateAvailableViewModel viewModel)
        {
            ViewModel = viewModel;

            // NavigateToString is called only when there are release notes.
            if (!string.IsNullOrEmpty(ViewModel.ReleaseNotes))
                ReleaseNotesWebBrowser.NavigateToString(ViewModel.ReleaseNotes);

            Ioc.Messenger.Register<CloseUpdateAvailableWindowMessage>(this,
                (CloseUpdateAvailableWindowMessage message) =>
                {
                    // Unregistering before closing means a second message cannot queue another
                    // Close.
                    Ioc.Messenger.Unregister(this);
                    DispatcherService.CheckBeginInvokeOnUI(Close);
                }
            );
        }
    }
}
