/*
 * A UserControl whose only addition is a bindable Command dependency property, null by default,
 * for the markup that presents an information overlay.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class DashboardInfoOverlay : UserControl
    {

        public static readonly DependencyProperty CommandProperty =
            DependencyProperty.Register("Command", typeof(ICommand), typeof(DashboardInfoOverlay), new PropertyMetadata(null));

        public DashboardInfoOverlay()
        {
        }

        public ICommand Command
        {
            set { SetValue(CommandProperty, value); }
            get { return (ICommand)GetValue(CommandProperty); }
        }

    }
}
