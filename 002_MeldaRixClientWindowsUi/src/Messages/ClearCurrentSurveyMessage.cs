/*
 * Carries no data; only its type tells it apart.
 */
namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class ClearCurrentSurveyMessage
    {
        public ClearCurrentSurveyMessage()
        {
        }
    }
}
