using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    /// <summary>
    /// Outcome of one analysis. The count, size and missing bytes stay zero unless preparation
    /// ended with NoError.
    /// </summary>
    public class PreMigrationInfo
    {
        public MigrationMethod MigrationMethod { get; set; }

        /// <summary>
        /// Whether analysis was fresh or repeated (e.g., on MigrationSelectionView for UI purposes)
        /// </summary>
        public bool FreshAnalysis { get; set; }

        public PreMigrationAnalysisResult PreMigrationAnalysisResult { get; set; }

        /// <summary>
        /// Number of files in sync to be migrated
        /// </summary>
        public long ItemsToMigrateCount { get; set; }

        /// <summary>
        /// Total size in bytes of files in sync to be migrated
        /// </summary>
        public long ItemsToMigrateSizeBytes { get; set; }

        /// <summary>
        /// If space is not enough, this indicates how much more space is needed.
        /// </summary>
        public long MoreDiskBytesNeeded { get; set; }
    }
}
