using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Interaction logic for QueueItemControl.xaml
    /// </summary>
    public partial class QueueItemControl : UserControl
    {
        /// <summary>
        /// Only builds the XAML-defined content. This class holds no logic.
        /// </summary>
        public QueueItemControl()
        {
            InitializeComponent();
        }
    }
}
