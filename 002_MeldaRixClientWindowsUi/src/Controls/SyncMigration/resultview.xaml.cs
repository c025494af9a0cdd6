using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.SyncMigration
{
    public partial class ResultView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="ResultView" /> class.
        /// </summary>
        public ResultView()
        {
            // Loads the XAML-defined content; the view has no behavior of its own beyond that
            // markup.
            this.InitializeComponent();
        }
    }
}
