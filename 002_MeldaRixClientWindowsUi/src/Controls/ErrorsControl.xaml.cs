using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Lists the dashboard's errors: those a user can resolve, each with its resolve button, then
    /// those that can't be resolved.
    /// </summary>
    public partial class ErrorsControl
    {
        public ErrorsControl()
        {
            InitializeComponent();
        }

        public void Init(ErrorsViewModel viewModel)
        {
            ViewModel = viewModel;
        }

        /// <summary>
        /// Backed by DataContext, so a DataContext of any other type reads back as null.
        /// </summary>
        public ErrorsViewModel ViewModel
        {
            get { return DataContext as ErrorsViewModel; }
            set { DataContext = value; }
        }
    }
}
