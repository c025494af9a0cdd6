/*
 * Try-pattern file selection for one file or many, where the bool tells whether the out value
 * holds a choice.
 */
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public interface IFilesSelectHelper
    {
        bool TryGetFilesSelection(string filter, out IEnumerable<string> files);
        bool TryGetFileSelection(string filter, out string file);
    }
}
