/*
 * View for an OpenFilesViewModel held in DataContext. It calls Load when the control is loaded and
 * Unload when it is unloaded.
 */
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public partial class OpenFilesControl : UserControl
    {
        /// <summary>
        /// Returns null when DataContext is not an OpenFilesViewModel.
        /// </summary>
        public OpenFilesViewModel ViewModel 
        { 
            get => this.DataContext as OpenFilesViewModel; 
            private set => this.DataContext = value; 
        }

        public OpenFilesControl()
        {
            this.InitializeComponent();
            // WPF can raise Loaded and Unloaded more than once, so Load and Unload may run in
            // repeated pairs.
            this.Loaded += (_,_) => { this.ViewModel.Load(); };
            this.Unloaded += (_,_) => { this.ViewModel.Unload(); };
        }
    }
}
