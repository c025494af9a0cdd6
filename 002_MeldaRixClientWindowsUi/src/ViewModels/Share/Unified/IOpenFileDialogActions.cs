/*
 * Declares asking the user for files in a dialog owned by a window; the result may be null.
 */
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified {
    public interface IOpenFileDialogActions {
        IEnumerable<string>? QueryUserForFiles(System.Windows.Window dialogOwner);
    }
}
