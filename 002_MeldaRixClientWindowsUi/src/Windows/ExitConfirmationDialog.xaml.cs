using System.Windows;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class ExitConfirmationDialog : BaseWindow
    {
        protected override System.Windows.Controls.Grid BaseLayoutRoot
        {
            get { return this.LayoutRoot; }
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.None; }
        }

        /// <summary>
        /// Returns true to allow code to exit MeldaRix.
        /// </summary>
        public bool CanExit { get; private set; }

        public ExitConfirmationDialog()
        {
            InitializeComponent();

            // Set data context of open files control to open files view model.
            this.OpenFilesControl.DataContext = Ioc.ServiceLocator.GetInstance<OpenFilesViewModel>();
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            CanExit = true;
            Close();
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
