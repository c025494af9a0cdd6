/*
 * Init resets the given view model and loads it before making it the DataContext, so the bindings
 * first see loaded data.
 */
using System.Windows.Controls;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
	public partial class DiskUsageControl
	{
		public DiskUsageControl()
		{
			this.InitializeComponent();
		}

		public void Init(DiskUsageViewModel diskUsageViewModel)
		{
            diskUsageViewModel.Reset();
		    diskUsageViewModel.Load();
		    this.DataContext = diskUsageViewModel;
		}
	}
}
