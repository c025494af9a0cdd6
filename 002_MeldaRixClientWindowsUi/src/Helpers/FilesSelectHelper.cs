/*
 * Shows a Windows Forms open-file dialog that accepts only existing files and paths, in single- or
 * multi-select mode, and returns the chosen paths through Try-style out parameters.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class FilesSelectHelper : IFilesSelectHelper
    {
        public bool TryGetFileSelection(string filter, out string file)
        {
            IEnumerable<string> files;
            var resultHasFiles = TryGetFilesSelection(false, filter, out files);
            // In single-select mode FileNames holds the one chosen file.
            file = resultHasFiles ? files.First() : null;
            return resultHasFiles;
        }

        public bool TryGetFilesSelection(string filter, out IEnumerable<string> files)
        {
            return TryGetFilesSelection(true, filter, out files);
        }

        private bool TryGetFilesSelection(bool multipleFiles, string filter, out IEnumerable<string> files)
        {
            var dialog = new OpenFileDialog
            {
                Multiselect = multipleFiles,
                Filter = AppResources.UploadFilter_AllFiles,
                Title = AppResources.Upload_SelectFiles,
                CheckFileExists = true,
                CheckPathExists = true,
                ValidateNames = true
            };

            // Cancelling or closing the dialog gives false and a null out value, so callers must
            // check the result first.
            if (dialog.ShowDialog() != DialogResult.OK)
            {
                files = null;
                return false;
            }

            files = dialog.FileNames;
            return true;
        }
    }
}
