/*
 * Code-behind for the migration progress view; it only loads its markup.
 */
namespace MeldaRix.Client.Windows.Ui.Controls.SyncMigration
{
    public partial class MigrationProgressView
    {
        public MigrationProgressView()
        {
            InitializeComponent();
        }
    }
}
