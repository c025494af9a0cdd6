/*
 * Describes a BetterTextBlock to UI Automation as a Text control. Its accessible name is the
 * block's current text and its automation id is the element's Name. Pattern requests other than
 * Text fall through to the standard element peer.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace MeldaRix.Client.Windows.Ui.Controls.Automation
{
	public class BetterTextBlockAutomationPeer : UIElementAutomationPeer
	{
		public BetterTextBlockAutomationPeer(BetterTextBlock owner)
			: base(owner)
		{
		}

		public override object GetPattern(PatternInterface patternInterface)
		{
			// Returns itself for the Text pattern when it implements the text provider.
			if (patternInterface == PatternInterface.Text)
			{
				return this as ITextProvider;
			}
			return base.GetPattern(patternInterface);
		}

		protected override string GetClassNameCore()
		{
			return "BetterTextBlock";
		}

		protected override AutomationControlType GetAutomationControlTypeCore()
		{
			return AutomationControlType.Text;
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
			return ((BetterTextBlock)base.Owner).Name;
		}

		protected override string GetNameCore()
		{
			// The name follows the displayed text, so assistive tools announce the block's content
			// rather than a separate label.
			return ((BetterTextBlock)base.Owner).Text;
		}
	}
}
