/*
 * Code-behind that shows a sync selection summary, and Init sets the given view model as its
 * DataContext for the XAML bindings.
 */
using System.Windows.Controls;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public partial class SyncSelectionSummaryControl : UserControl
    {
        public SyncSelectionSummaryControl()
        {
            InitializeComponent();
        }

        public void Init(SyncSelectionViewModel syncSelectionViewModel)
        {
            DataContext = syncSelectionViewModel;
        }
    }
}
