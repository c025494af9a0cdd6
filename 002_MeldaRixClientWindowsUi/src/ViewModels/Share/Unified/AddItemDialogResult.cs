/*
 * Holds two independent yes/no flags that an add-item dialog returns to its caller.
 */
namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;

public struct AddItemDialogResult
{
	public bool HasItemToAdd { get; set; }

	public bool NeedToAddExternal { get; set; }
}
