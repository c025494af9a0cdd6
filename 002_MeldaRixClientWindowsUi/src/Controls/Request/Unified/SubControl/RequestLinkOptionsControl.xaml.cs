/*
 * Code-behind that only loads the XAML for the link request options.
 */
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.Request.Unified.SubControl
{
    /// <summary>
    ///     Interaction logic for RequestLinkOptionsControl.xaml
    /// </summary>
    public partial class RequestLinkOptionsControl : UserControl
    {
        public RequestLinkOptionsControl()
        {
            InitializeComponent();
        }
    }
}
