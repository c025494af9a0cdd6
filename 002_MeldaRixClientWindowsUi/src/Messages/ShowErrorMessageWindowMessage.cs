/*
 * Carries one message string, set once and exposed read-only.
 */
namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class ShowErrorMessageWindowMessage
    {
        public string Message { get; }

        public ShowErrorMessageWindowMessage(string message)
        {
            Message = message;
        }
    }
}
