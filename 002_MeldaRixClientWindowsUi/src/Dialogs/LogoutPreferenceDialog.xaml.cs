/*
 * A modal dialog that shows a message and, on OK, runs a command supplied by the caller, passing a
 * logout reason chosen by a checkbox.
 */
using System.Windows;
using System.Windows.Input;

using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;

namespace MeldaRix.Client.Windows.Ui.Dialogs
{
    public partial class LogoutPreferenceDialog: ModalDialog
    {
        /// <summary>
        /// This is a dependency property so the command can be bound from XAML. It defaults to
        /// null, and then OK runs nothing.
        /// </summary>
        public static readonly DependencyProperty ConfirmationCommandProperty = DependencyProperty.Register("ConfirmationCommand", typeof(ICommand),
            typeof(LogoutPreferenceDialog), new PropertyMetadata(null));

        protected override MeldaRix.Client.Core.Services.Analytics.AnalyticsPage Page => MeldaRix.Client.Core.Services.Analytics.AnalyticsPage.None;

        public LogoutPreferenceDialog(string message) : base(null)
        {
            InitializeComponent();

            MessageTextBlock.Text = message;
            // OK is routed through ExecuteOkCommand, so the reason is worked out at click time
            // from the checkbox's current state.
            OkCommand = new RelayCommand(ExecuteOkCommand);
        }

        public ICommand ConfirmationCommand
        {
            get => (ICommand)GetValue(ConfirmationCommandProperty);
            set => SetValue(ConfirmationCommandProperty, value);
        }

        private void ExecuteOkCommand()
        {
            // The checkbox must be two-state, because reading Value on a null IsChecked throws.
            // Checked maps to ConfirmedOption3 and unchecked to ConfirmedOption4.
            ConfirmationCommand?.Execute(DeleteDataConfirmationCheckBox.IsChecked.Value ? LogoutReason.ConfirmedOption3 : LogoutReason.ConfirmedOption4);
        }
    }
}
