/*
 * Hosts a folder tree whose view model is assigned as DataContext only after its LoadAsync
 * completes, so bindings first see loaded data.
 */
using MeldaRix.Client.Windows.Ui.ViewModels;
using System.Threading.Tasks;
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public partial class TreeControl : UserControl
    {
        public TreeControl()
        {
            InitializeComponent();
        }

        public async Task InitAsync(FolderTreeViewModel viewModel)
        {
            await viewModel.LoadAsync();
            DataContext = viewModel;
        }
    }
}
