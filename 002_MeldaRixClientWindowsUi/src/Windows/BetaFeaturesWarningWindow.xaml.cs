/*
 * Shows a caller-supplied warning message in a window bound to the settings view model, and closes
 * the window when its button is clicked.
 */
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for BetaFeaturesWarningWindow.xaml
    /// </summary>
    public partial class BetaFeaturesWarningWindow
    {
        public BetaFeaturesWarningWindow(string message)
        {
            InitializeComponent();
            WarningMessage.Text = message;

            // The cast requires Ioc.ViewModelService.Settings to be an SfWindowsSettingsViewModel;
            // any other type throws here.
            DataContext = (ViewModels.SfWindowsSettingsViewModel)Ioc.ViewModelService.Settings;
            Name = nameof(BetaFeaturesWarningWindow);
        }

        private ViewModels.SfWindowsSettingsViewModel ViewModel
        {
            get => DataContext as ViewModels.SfWindowsSettingsViewModel;
            set => DataContext = value;
        }

        /// <summary>
        /// Dialogs shown through BaseWindow.ShowDialog are added to RootLayout.
        /// </summary>
        protected override System.Windows.Controls.Grid BaseLayoutRoot => RootLayout;
        protected override Core.Services.Analytics.AnalyticsPage Page => Core.Services.Analytics.AnalyticsPage.BetaFeatures;

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
