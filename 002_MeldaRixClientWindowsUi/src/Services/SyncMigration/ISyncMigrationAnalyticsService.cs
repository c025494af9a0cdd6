/*
 * Declares void analytics events for the sync migration flow, from notification and dashboard
 * choices through analysis and the migration itself.
 */
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public interface ISyncMigrationAnalyticsService
    {
        void SendNotificationShown();
        void SendNotificiationClicked();
        void SendDashboardMigrateOptionClicked();
        void SendDashboardDismissOptionClicked();
        void SendDashboardEllipsisOptionsMigrateClicked();
        void SendMigrationHomeViewShown();
        /// <summary>
        /// The analysis and migration events all carry the MigrationMethod, so reports can be split
        /// by move and copy.
        /// </summary>
        void SendMigrationAnalysisStarted(MigrationMethod migrationMethod);
        void SendMigrationAnalysisSucceeded(MigrationMethod migrationMethod);
        /// <summary>
        /// Failure events also carry the result enum, so the cause of the failure is reported along
        /// with the method.
        /// </summary>
        void SendMigrationAnalysisFailed(MigrationMethod migrationMethod, PreMigrationAnalysisResult preMigrationAnalysisResult);
        void SendMigrationStarted(MigrationMethod migrationMethod);
        void SendMigrationSucceeded(MigrationMethod migrationMethod);
        void SendMigrationFailed(MigrationMethod migrationMethod, MigrationResult migrationResult);
    }
}
