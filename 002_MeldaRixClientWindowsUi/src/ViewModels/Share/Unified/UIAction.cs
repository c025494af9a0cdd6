/*
 * Lists the UI actions Create, Edit and EditNew; Create is the default value.
 */
namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified {
    public enum UIAction {
        Create,
        Edit,
        EditNew
    }
}
