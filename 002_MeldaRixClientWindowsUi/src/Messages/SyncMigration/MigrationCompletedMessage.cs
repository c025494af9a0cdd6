/*
 * Mutable message pairing a migration result with the pre-migration info it started from.
 */
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Messages.SyncMigration
{
    public class MigrationCompletedMessage
    {
        public MigrationResult MigrationResult { get; set; }

        public PreMigrationInfo PreMigrationInfo { get; set; }
    }
}
