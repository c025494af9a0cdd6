/*
 * Code-behind for the sync-migration home view; it only loads its markup.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.SyncMigration
{
    public partial class MigrationHomeView
    {
        public MigrationHomeView()
        {
            InitializeComponent();
        }
    }
}
