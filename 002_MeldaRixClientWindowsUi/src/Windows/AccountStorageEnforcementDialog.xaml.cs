/*
 * Displays a window laid out in markup; its only logic is a click handler that closes the window.
 */
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class AccountStorageEnforcementDialog : Window
    {
        public AccountStorageEnforcementDialog()
        {
            InitializeComponent();
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
