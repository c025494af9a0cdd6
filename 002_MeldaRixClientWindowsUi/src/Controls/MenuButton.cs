using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using MeldaRix.Client.Windows.Ui.Controls.Automation;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// One command in the popup of a ButtonWithOptions: a button with a name, a label and the
    /// command it runs.
    /// </summary>
    public class MenuButton : Button, ICommandBarElement
    {
        public static readonly DependencyProperty LabelProperty = DependencyProperty.Register("Label", typeof(string), typeof(MenuButton), new PropertyMetadata(null));

        public MenuButton()
        {
        }

        public MenuButton(string name, string label, ICommand command, object commandParameter)
        {
            Name = name;
            Label = label;
            Content = label;
            Command = command;
            CommandParameter = commandParameter;
        }

        /// <summary>
        /// The text of the button, also the name that screen readers announce.
        /// </summary>
        public string Label
        {
            get { return (string)GetValue(LabelProperty); }
            set { SetValue(LabelProperty, value); }
        }

        protected override AutomationPeer OnCreateAutomationPeer()
        {
            return new MenuButtonAutomationPeer(this);
        }
    }
}
