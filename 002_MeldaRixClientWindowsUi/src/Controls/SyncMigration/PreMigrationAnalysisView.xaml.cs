/*
 * Code-behind for the pre-migration analysis view; it only loads its markup.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.SyncMigration
{
    public partial class PreMigrationAnalysisView
    {
        public PreMigrationAnalysisView()
        {
            InitializeComponent();
        }
    }
}
