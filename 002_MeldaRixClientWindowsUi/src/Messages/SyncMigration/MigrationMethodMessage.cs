/*
 * Mutable message carrying one MigrationMethod value.
 */
namespace MeldaRix.Client.Windows.Ui.Messages.SyncMigration
{
    public class MigrationMethodMessage
    {
        public ViewModels.SyncMigration.MigrationMethod MigrationMethod { get; set; }
    }
}
