/*
 * Carries no data; only its type tells it apart.
 */
namespace MeldaRix.Client.Windows.Ui.Messages.SyncMigration
{
    public class CloseMigrationWindowMessage
    {
        public CloseMigrationWindowMessage()
        {
        }
    }
}
