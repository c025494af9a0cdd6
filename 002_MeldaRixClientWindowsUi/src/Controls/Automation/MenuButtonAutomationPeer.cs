/*
 * Lets UI Automation see a MenuButton as a Button with the Invoke pattern, using its Label as the
 * accessible name and its Name as the automation id. Invoking hands off to a new
 * ButtonAutomationPeer built for the same owner. That constructor takes a Button, so the cast
 * compiles only because MenuButton derives from Button.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace MeldaRix.Client.Windows.Ui.Controls.Automation
{
	public class MenuButtonAutomationPeer : UIElementAutomationPeer, IInvokeProvider
	{
		public MenuButtonAutomationPeer(MenuButton owner)
			: base(owner)
		{
		}

		public override object GetPattern(PatternInterface patternInterface)
		{
			if (patternInterface == PatternInterface.Invoke)
			{
				return this;
			}
			return base.GetPattern(patternInterface);
		}

		void IInvokeProvider.Invoke()
		{
			// Clicked as a button's own peer clicks it: the Click event and the command.
			((IInvokeProvider)new ButtonAutomationPeer((MenuButton)base.Owner)).Invoke();
		}

		protected override string GetClassNameCore()
		{
			return "MenuButton";
		}

		protected override AutomationControlType GetAutomationControlTypeCore()
		{
			return AutomationControlType.Button;
		}

		protected override bool IsContentElementCore()
		{
			return true;
		}

		protected override bool IsControlElementCore()
		{
			return true;
		}

		protected override string GetAutomationIdCore()
		{
			return ((MenuButton)base.Owner).Name;
		}

		protected override string GetNameCore()
		{
			// The Label property, rather than any other text on the button, is what assistive
			// tools read as this button's name.
			return ((MenuButton)base.Owner).Label;
		}
	}
}
