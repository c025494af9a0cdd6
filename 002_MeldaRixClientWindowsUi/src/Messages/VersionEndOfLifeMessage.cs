/*
 * Holds end-of-life notice text; a null argument becomes an empty string, so MessageText is never
 * null.
 */
namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class VersionEndOfLifeMessage
    {
        public string MessageText { get; private set; }

        public VersionEndOfLifeMessage(string text)
        {
            MessageText = text ?? string.Empty;
        }
    }
}
