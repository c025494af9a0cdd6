/*
 * Shows an error message through the plain message dialog, with no changes.
 */
namespace MeldaRix.Client.Windows.Ui.Dialogs
{
    public class ErrorDialog : MessageDialog
    {
        public ErrorDialog(string message) : base(message)
        {
        }
    }
}
