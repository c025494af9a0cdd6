/*
 * Carries one notification text string in a readonly field set by the constructor.
 */
namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class CustomNotificationTextChangedMessage
    {
        public readonly string NotificationText;

        public CustomNotificationTextChangedMessage(string notificationText)
        {
            NotificationText = notificationText;
        }
    }
}
