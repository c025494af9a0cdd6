/*
 * Shows a caller-supplied string in a text block. The window reports no analytics page and exposes
 * LayoutRoot as its base layout grid.
 */
using MeldaRix.Client.Core.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class TextDisplayWindow : BaseWindow
    {
        public TextDisplayWindow(string textToDisplay)
        {
            InitializeComponent();
            DisplayTextBlock.Text = textToDisplay;
        }

        protected override System.Windows.Controls.Grid BaseLayoutRoot => LayoutRoot;
        protected override AnalyticsPage Page => AnalyticsPage.None;
    }
}
