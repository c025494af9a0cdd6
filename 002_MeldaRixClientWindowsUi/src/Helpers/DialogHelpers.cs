/*
 * Reports whether a dialog is skipped by reading a saved boolean under its skip id.
 */
#region

using System.Windows;
using System.Windows.Controls;

#endregion

namespace MeldaRix.Client.Windows.Ui.Helpers
{
	public static class DialogHelpers
	{
		public static bool IsSkipped(string skipId, bool? allowSkip)
		{
			// A null or false allowSkip, an empty id or a missing key all give false.
			if (allowSkip == true && !string.IsNullOrEmpty(skipId) && Services.SettingsProvider.UISettings.TryGetValue(skipId, out bool skipped) && skipped)
			{
				return true;
			}
			return false;
		}
	}
}
