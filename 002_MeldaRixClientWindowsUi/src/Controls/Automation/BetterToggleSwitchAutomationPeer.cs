/*
 * Exposes a BetterToggleSwitch to UI Automation as a custom control with the Toggle pattern, so
 * assistive tools and UI tests can read it and flip it. Both the reported state and each toggle go
 * through the switch's InternalSlider, whose IsChecked flag holds the on/off value. The accessible
 * name comes from the switch's prompt text.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace MeldaRix.Client.Windows.Ui.Controls.Automation
{
	public class BetterToggleSwitchAutomationPeer : UIElementAutomationPeer, IToggleProvider
	{
		public BetterToggleSwitchAutomationPeer(BetterToggleSwitch owner)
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
			return "BetterToggleSwitch";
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
			return ((BetterToggleSwitch)base.Owner).Name;
		}

		protected override string GetNameCore()
		{
			return ((BetterToggleSwitch)base.Owner).PromptTextBlock.Text;
		}

		ToggleState IToggleProvider.ToggleState
		{
			get
			{
				// IsChecked is a plain bool here, so only Off and On are ever reported and
				// Indeterminate never is.
				if (!((BetterToggleSwitch)base.Owner).InternalSlider.IsChecked)
				{
					return ToggleState.Off;
				}
				return ToggleState.On;
			}
		}

		void IToggleProvider.Toggle()
		{
			BetterSlider internalSlider = ((BetterToggleSwitch)base.Owner).InternalSlider;
			// Each call inverts the current value, so two Toggle calls in a row restore the
			// starting state.
			internalSlider.IsChecked = !internalSlider.IsChecked;
		}
	}
}
