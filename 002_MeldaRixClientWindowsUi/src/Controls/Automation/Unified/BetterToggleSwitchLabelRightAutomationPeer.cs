/*
 * Gives the toggle switch with its label on the right the same UI Automation shape as the other
 * toggle switch peer: a custom control with the Toggle pattern, named by its PromptTextBlock text
 * and identified by its element Name. The on/off state is read from and written to the owner's
 * InternalSlider.IsChecked, so the slider holds the only state this peer knows about.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using MeldaRix.Client.Windows.Ui.Controls.Share.Unified.SubControl;

namespace MeldaRix.Client.Windows.Ui.Controls.Automation.Unified
{
	public class BetterToggleSwitchLabelRightAutomationPeer : UIElementAutomationPeer, IToggleProvider
	{
		public BetterToggleSwitchLabelRightAutomationPeer(BetterToggleSwitchLableRight owner)
			: base(owner)
		{
		}

		public override object GetPattern(PatternInterface patternInterface)
		{
			if (patternInterface == PatternInterface.Toggle)
			{
				return this;
			}
			return base.GetPattern(patternInterface);
		}

		protected override string GetClassNameCore()
		{
			return "BetterToggleSwitchLableRight";
		}

		protected override AutomationControlType GetAutomationControlTypeCore()
		{
			return AutomationControlType.Custom;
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
			return ((BetterToggleSwitchLableRight)base.Owner).Name;
		}

		protected override string GetNameCore()
		{
			return ((BetterToggleSwitchLableRight)base.Owner).PromptTextBlock.Text;
		}

		ToggleState IToggleProvider.ToggleState
		{
			get
			{
				// A false IsChecked maps to Off and true maps to On; this peer never reports an
				// indeterminate state.
				if (!((BetterToggleSwitchLableRight)base.Owner).InternalSlider.IsChecked)
				{
					return ToggleState.Off;
				}
				return ToggleState.On;
			}
		}

		void IToggleProvider.Toggle()
		{
			BetterSlider internalSlider = ((BetterToggleSwitchLableRight)base.Owner).InternalSlider;
			// Inverts the slider's current value, so On becomes Off and Off becomes On, and two
			// calls return to the start.
			internalSlider.IsChecked = !internalSlider.IsChecked;
		}
	}
}
