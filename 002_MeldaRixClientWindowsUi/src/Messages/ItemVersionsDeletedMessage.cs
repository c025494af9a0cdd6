/*
 * Immutable result of a version deletion: how many versions were removed and whether the item
 * itself was deleted.
 */
namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class ItemVersionsDeletedMessage
    {
        public readonly int NumberOfVersionsDeleted;
        public readonly bool ItemDeleted;

        public ItemVersionsDeletedMessage(int numberOfVersionsDeleted, bool itemDeleted)
        {
            NumberOfVersionsDeleted = numberOfVersionsDeleted;
            ItemDeleted = itemDeleted;
        }
    }
}
