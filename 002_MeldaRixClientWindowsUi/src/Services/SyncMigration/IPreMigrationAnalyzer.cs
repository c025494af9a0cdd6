/*
 * Declares an async analysis that returns PreMigrationInfo for a MigrationMethod; freshAnalysis
 * defaults to true and the token lets callers cancel.
 */
using MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration;
using System.Threading;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public interface IPreMigrationAnalyzer
    {
        Task<PreMigrationInfo> AnalyzeAsync(MigrationMethod migrationMethod, CancellationToken cancellationToken, bool freshAnalysis = true);
    }
}
