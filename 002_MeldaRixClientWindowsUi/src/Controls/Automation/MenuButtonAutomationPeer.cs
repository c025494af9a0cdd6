using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace MeldaRix.Client.Windows.Ui.Controls.Automation
{
	/// <summary>
	/// Reports a MenuButton as a button, with its Label as the name.
	/// </summary>
	public class MenuButtonAutomationPeer : UIElementAutomationPeer
	{
		public MenuButtonAutomationPeer(MenuButton owner)
			: base(owner)
		{
		}

		public override object GetPattern(PatternInterface patternInterface)
		{
			// Returns itself for the Invoke pattern when it implements the invoke provider.
			if (patternInterface == PatternInterface.Invoke)
			{
				return this as IInvokeProvider;
			}
			return base.GetPattern(patternInterface);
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
			// Uses Label rather than the content, so the button reads with that text.
			return ((MenuButton)base.Owner).Label;
		}
	}
}
