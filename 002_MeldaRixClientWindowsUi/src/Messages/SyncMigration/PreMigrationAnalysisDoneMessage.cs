/*
 * Mutable message carrying the PreMigrationInfo produced by analysis.
 */
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Messages.SyncMigration
{
    public class PreMigrationAnalysisDoneMessage
    {
        public PreMigrationInfo PreMigrationInfo { get; set; }
    }
}
