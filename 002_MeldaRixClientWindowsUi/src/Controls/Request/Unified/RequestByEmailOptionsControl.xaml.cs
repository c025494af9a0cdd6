/*
 * Code-behind that only loads the XAML for the email request options.
 */
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls.Request.Unified
{
    /// <summary>
    ///     Interaction logic for RequestByEmailOptionsControl.xaml
    /// </summary>
    public partial class RequestByEmailOptionsControl : UserControl
    {
        public RequestByEmailOptionsControl()
        {
            InitializeComponent();
        }
    }
}
