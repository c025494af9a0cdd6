/*
 * Debug panel code-behind whose constructor only loads the content defined in markup.
 */
using System.Windows;
using System.Windows.Controls;
using Newtonsoft.Json;
namespace MeldaRix.Client.Windows.Ui.Controls
{
    public partial class DebugPanel
    {
        public DebugPanel()
        {
            InitializeComponent();
        }

        private void ToggleOfflineMode_Click(object sender, RoutedEventArgs e)
        {
        }
    }
}
