/*
 * Records migration events, from the notification and dashboard options through analysis and the
 * migration outcome. Each method writes a single Info line to the logger, prefixed with the class
 * tag, and does nothing else; there is no shared state and no required call order.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public class SyncMigrationAnalyticsService : ISyncMigrationAnalyticsService
    {
        private static readonly string LogTag = "[SyncMigrationAnalyticsService]";
        private readonly ILogger logger;

        public SyncMigrationAnalyticsService(
             ILogger logger)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Events without parameters log fixed text, so they carry no detail beyond which event
        /// occurred.
        /// </summary>
        public void SendNotificationShown()
        {
            logger.Info($"{LogTag} notification shown");
        }

        public void SendNotificiationClicked()
        {
            logger.Info($"{LogTag} notification clicked");
        }

        public void SendDashboardMigrateOptionClicked()
        {
            logger.Info($"{LogTag} Migrate option clicked");
        }

        public void SendDashboardDismissOptionClicked()
        {
            logger.Info($"{LogTag} Dismiss clicked");
        }

        public void SendDashboardEllipsisOptionsMigrateClicked()
        {
            logger.Info($"{LogTag} Migrate ellipsis option clicked");
        }

        public void SendMigrationHomeViewShown()
        {
            logger.Info($"{LogTag} Migration home view shown");
        }

        /// <summary>
        /// The migration method is formatted into the text through its ToString, so the enum member
        /// name appears in the log.
        /// </summary>
        public void SendMigrationAnalysisStarted(MigrationMethod migrationMethod)
        {
            logger.Info($"{LogTag} Migration analysis started {migrationMethod}");
        }

        public void SendMigrationAnalysisSucceeded(MigrationMethod migrationMethod)
        {
            logger.Info($"{LogTag} Migration analysis success {migrationMethod}");
        }

        /// <summary>
        /// Failure lines also carry the analysis result value, which tells causes such as
        /// NoInternet and LowDiskSpaceError apart.
        /// </summary>
        public void SendMigrationAnalysisFailed(MigrationMethod migrationMethod, PreMigrationAnalysisResult preMigrationAnalysisResult)
        {
            logger.Info($"{LogTag} Migration analysis failed {migrationMethod} {preMigrationAnalysisResult}");
        }

        public void SendMigrationStarted(MigrationMethod migrationMethod)
        {
            logger.Info($"{LogTag} Migration started {migrationMethod}");
        }

        public void SendMigrationSucceeded(MigrationMethod migrationMethod)
        {
            logger.Info($"{LogTag} Migration success {migrationMethod}");
        }

        /// <summary>
        /// As with the analysis failure, the migration result value is written after the method.
        /// </summary>
        public void SendMigrationFailed(MigrationMethod migrationMethod, MigrationResult migrationResult)
        {
            logger.Info($"{LogTag} Migration failed {migrationMethod} {migrationResult}");
        }
    }
}
