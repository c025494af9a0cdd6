/*
 * A yes/no prompt for starting a sync migration. StartMigration becomes true only through OK, so
 * Cancel or any other close leaves it false for the caller to read once the window has closed.
 */
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class SyncMigrationConfirmation
    {
        public bool StartMigration
        {
            get;
            private set;
        }

        public SyncMigrationConfirmation()
        {
            InitializeComponent();
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            // Set before Close so the value is in place when the caller's wait for the window
            // ends.
            StartMigration = true;
            this.Close();
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        protected override Grid BaseLayoutRoot => this.LayoutRoot;
        protected override AnalyticsPage Page => AnalyticsPage.None;
    }
}
