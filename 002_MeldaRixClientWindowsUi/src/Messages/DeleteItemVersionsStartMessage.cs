/*
 * Carries the count of versions about to be deleted; no range is checked.
 */
namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class DeleteItemVersionsStartMessage
    {
        public readonly int NumberOfVersionsToBeDeleted;

        public DeleteItemVersionsStartMessage(int numberOfVersionsToBeDeleted)
        {
            NumberOfVersionsToBeDeleted = numberOfVersionsToBeDeleted;
        }
    }
}
