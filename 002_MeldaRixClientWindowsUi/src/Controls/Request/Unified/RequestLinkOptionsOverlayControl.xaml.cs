/*
 * Code-behind for the link options overlay that does nothing beyond loading its XAML layout.
 */
using System.Windows.Controls;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Controls.Request.Unified
{
    /// <summary>
    ///     Interaction logic for RequestLinkOptionsOverlayControl.xaml
    /// </summary>
    public partial class RequestLinkOptionsOverlayControl : UserControl
    {
        public RequestLinkOptionsOverlayControl()
        {
            InitializeComponent();
        }
    }
}
