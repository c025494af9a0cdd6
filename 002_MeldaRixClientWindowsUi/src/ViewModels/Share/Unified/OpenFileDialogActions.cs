/*
 * Shows a Win32 open-file dialog owned by the given window and returns the full paths of all files
 * the user picked, with several allowed at once.
 */
using System.Collections.Generic;
using System.Windows;
using Microsoft.Win32;
using MeldaRix.Client.Windows.Ui.Resources;


namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;

public class OpenFileDialogActions : IOpenFileDialogActions
{
    public IEnumerable<string> QueryUserForFiles(Window dialogOwner)
    {
        // Because DereferenceLinks is off, a picked shortcut is returned as the shortcut file's
        // own path. Picked files and paths must exist.
        OpenFileDialog dialog = new OpenFileDialog
        {
            Multiselect = true,
            Filter = AppResources.ExecuteUploadCommand_All_files,
            Title = AppResources.ExecuteUploadCommand_Select_Files,
            CheckFileExists = true,
            CheckPathExists = true,
            ValidateNames = true,
            AddExtension = true,
            DereferenceLinks = false
        };

        // ShowDialog returns false or null when the dialog is cancelled or closed. Both cases give
        // an empty sequence rather than null, so callers can enumerate the result directly.
        if (!dialog.ShowDialog(dialogOwner).GetValueOrDefault()) return new string[] { };
        IEnumerable<string> fileNames = dialog.FileNames;
        return fileNames;
    }
}
