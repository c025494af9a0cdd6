/*
 * Lets the user edit a custom notification message bound to a CustomNotificationTextViewModel. The
 * message first shows as a label, and clicking the grid swaps in an editable text box with the
 * caret at the end. The confirm button runs ChangeNotificationTextCommand, which applies the text
 * through the view model and closes the window. The button's caption depends on the send flag.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class EditMessageWindow : BaseWindow
    {
        protected CustomNotificationTextViewModel ViewModel
        {
            get { return this.DataContext as CustomNotificationTextViewModel; }
            set { this.DataContext = value; }
        }

        public EditMessageWindow(CustomNotificationTextViewModel customNotificationTextVm, bool send = false)
        {
            this.InitializeComponent();
            this.Name = "EditMessageWindow";
            this.ViewModel = customNotificationTextVm;

            this.ChangeNotificationTextCommand = new RelayCommand(this.ExecuteChangeNotificationTextCommand, this.CanExecuteNotificationTextCommand);

            // When send is true the button reads as sending a message; the default false labels it
            // Done.
            this.ChangeNotificationTextButton.Content = (send) ? AppResources.FolderPermission_SendMessage : AppResources.Done;
        }

        protected override Grid BaseLayoutRoot
        {
            get { return LayoutRoot; }
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.NotifyUsers; }
        }

        public RelayCommand ChangeNotificationTextCommand { get; private set; }

        private void ExecuteChangeNotificationTextCommand()
        {
            ViewModel.ChangeNotificationText();
            this.Close();
        }

        /// <summary>
        /// This always returns true, so the command is never disabled.
        /// </summary>
        private bool CanExecuteNotificationTextCommand()
        {
            return true;
        }

        private void Grid_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.MessageLabel.Visibility = Visibility.Collapsed;
            this.MessageTextBox.Visibility = Visibility.Visible;
            // A zero-length selection starting at the text's length puts the caret after the last
            // character.
            this.MessageTextBox.Select(this.MessageTextBox.Text.Length, 0);
            this.MessageTextBox.Focus();
        }
    }
}
