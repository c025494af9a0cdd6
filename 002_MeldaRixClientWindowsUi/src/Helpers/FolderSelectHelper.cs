using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// Shows the folder browser and reports failures through DownloadFailureMessage.
    /// </summary>
    public class FolderSelectHelper : IFolderSelectHelper
    {
        private readonly List<Environment.SpecialFolder> folderSearchList;
        private readonly ILogger logger;
        private readonly IMessenger messenger;

        /// <summary>
        /// Shows the folder selection dialog and if valid folder is selected, it returns true with the path to the
        /// selected folder. Otherwise false.
        /// </summary>
        /// <param name="selectedFolder">Selected folder as string.</param>
        /// <returns>True if a valid folder is selected otherwise false.</returns>
        public bool TrySelectFolder(out string selectedFolder)
        {
            selectedFolder = null;

            // FolderBrowserDialog can fail when its root is inaccessible, so the first accessible
            // special folder is chosen first.
            Environment.SpecialFolder? rootFolder = FindValidSpecialFolder();
            if (rootFolder == null)
            {
                messenger.Send(new DownloadFailureMessage(DownloadFailureReason.RootFolderNotSelected));
                logger.Warn("Unable to select accessible root folder for Folder Browser Dialog.");
                return false;
            }

            try
            {
                var folderBrowserDialog = new FolderBrowserDialog
                                          {
                                              RootFolder = (Environment.SpecialFolder)rootFolder,
                                              Description = AppResources.Download_ChooseLocationDescription
                                          };

                logger.Info($"Showing Folder Browser Dialog:  RootFolder =  {rootFolder.Value}");
                DialogResult dialogResult;
                try
                {
                    // Owning the dialog by the foreground window keeps it above that window; if
                    // that fails the dialog is shown without an owner.
                    var currentWindow = GetCurrentForegroundWindow();
                    dialogResult = folderBrowserDialog.ShowDialog(currentWindow);
                }
                catch (Exception e)
                {
                    logger.Error(e.Message);
                    dialogResult = folderBrowserDialog.ShowDialog();
                }
                
                if (dialogResult == DialogResult.OK)
                {
                    // OK with an empty path is treated as no destination chosen, not a success.
                    if (string.IsNullOrEmpty(folderBrowserDialog.SelectedPath))
                    {
                        logger.Info("Selected path is null or empty.");
                        messenger.Send(new DownloadFailureMessage(DownloadFailureReason.NoDestinationSelected));
                    }
                    else
                    {
                        selectedFolder = folderBrowserDialog.SelectedPath;
                        return true;
                    }
                }
            }
            catch (PathTooLongException e)
            {
                logger.Error(e, "Path too long.");
                messenger.Send(new DownloadFailureMessage(DownloadFailureReason.PathTooLong, e));
            }
            catch (Exception e)
            {
                logger.Error(e, "Unknown Error");
                messenger.Send(new DownloadFailureMessage(DownloadFailureReason.Unknown, e));
            }

            return false;
        }

        /// <summary>
        /// Find the first special folder that we have permissions to access.
        /// Windows may block access to specific folders but not notify us of those blocked folders unless we try to access them.
        /// Answer: https://stackoverflow.com/a/41891233
        /// </summary>
        /// <returns>First accessible special folder.</returns>
        private Environment.SpecialFolder? FindValidSpecialFolder()
        {
            var errorMessages = new StringBuilder();
            errorMessages.AppendLine("FolderSelectHelper.FindValidSpecialFolder - Special Folder Access Errors:");

            string path = string.Empty;

            foreach (var specialFolder in folderSearchList)
            {
                try
                {
                    // DoNotVerify returns the path even if the folder does not exist; an empty
                    // path means it does not apply here and the folder is accepted without the
                    // access check.
                    path = Environment.GetFolderPath(specialFolder, Environment.SpecialFolderOption.DoNotVerify);
                    if (path != string.Empty)
                    {
                        // Throws if the folder cannot be accessed, moving on to the next
                        // candidate.
                        Directory.GetAccessControl(path);
                    }

                    return specialFolder;
                }
                catch (Exception e)
                {
                    errorMessages.AppendLine($"  - {specialFolder}: {e.Message}");
                }
            }

            // Logged only when every candidate failed.
            logger.Error(errorMessages.ToString());
            return null;
        }

        /// <summary>
        /// Get the window that is currently in the foreground.
        /// If the user has the native file explorer icon BESIDE our application, hence not overlapping
        /// our application, on the taskbar, then our application is the current foreground window because the instant
        /// the user clicks a button, our application appears above the file explorer on the z-axis.
        /// If the user has the native file explorer icon OVER our application hence overlapping
        /// our application on the taskbar and they then click on it, the file explorer will come into
        /// the foreground on the z-access. Therefore we need to pass ownership of the window 
        /// handle (CWnd) to this modal dialog so that it will appear at the TOP of the native
        /// Windows file explorer.
        /// </summary>
        /// <returns></returns>
        private IWin32Window GetCurrentForegroundWindow()
        {
            IntPtr forgroundWindowHandle = GetForegroundWindow();
            IWin32Window forgroundWindowContext = new NativeWindow();
            ((NativeWindow) forgroundWindowContext).AssignHandle(forgroundWindowHandle);
            return forgroundWindowContext;

        }

         [DllImport("user32.dll")]
        public static extern IntPtr GetForegroundWindow();
    }
}
