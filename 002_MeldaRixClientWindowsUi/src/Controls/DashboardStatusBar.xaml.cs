/*
 * Status bar code-behind. The constructor sets its view model from the service locator as
 * DataContext; Loaded calls Load and Unloaded calls Reset, so the view model's state follows each
 * time the bar is shown.
 */
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public partial class DashboardStatusBar
    {
        private ViewModels.DashboardStatusViewModel ViewModel
        {
            get { return DataContext as ViewModels.DashboardStatusViewModel; }
            set { DataContext = value; }
        }

        public DashboardStatusBar()
		{
			InitializeComponent();
			    this.Loaded += OnLoaded;
				this.Unloaded += OnUnLoaded;
			    this.ViewModel  = Ioc.ServiceLocator.GetInstance<ViewModels.DashboardStatusViewModel>();
		}

		private void OnLoaded(object sender, RoutedEventArgs e) {
		    this.ViewModel.Load();
		}

		private void OnUnLoaded(object sender, RoutedEventArgs e) {
		    this.ViewModel.Reset();
		}
    }
}
