/*
 * Prepares the text and options for confirming a logout. The constructor reads, once, the
 * clear-cache policy, the user's full name, the current mount point and whether any files are
 * still open.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.Resources;
using System.Linq;
using MeldaRix.Client.Windows.Cbfs.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class LogoutConfirmationViewModel
    {
        public bool ShowClearCacheOptions { get; private set; }
        public string ConfirmationText { get; private set; }
        public bool FilesOpen { get; private set; }

        public bool ShouldClearCacheOnLogout { get; set; }
        public LogoutConfirmationViewModel(IGpoService gpoService, IIdentityService identityService, IRunningFiles runningFiles,
            IFuseSettingsViewModel fuseSettingsViewModel)
        {
            Initialiaze(gpoService.ClearCacheOnLogout, identityService.AppUser,
                fuseSettingsViewModel.CurrentMountPoint);
            FilesOpen = runningFiles.GetCurrentOpenFiles().Any();
        }

        /// <summary>
        /// The policy is three-way. Null means no policy: the clear-cache choice is shown, starts
        /// unchecked, and the text asks the user. False hides the choice and uses the
        /// preserve-cache text. True hides the choice and sets ShouldClearCacheOnLogout, and its
        /// text also names the product and the mount point.
        /// </summary>
        private void Initialiaze(bool? clearCacheOnLogout, User appUser, string currentMountPoint)
        {
            ShowClearCacheOptions = !clearCacheOnLogout.HasValue;
            ShouldClearCacheOnLogout = clearCacheOnLogout ?? false;
            if (clearCacheOnLogout == null)
            {
                ConfirmationText = string.Format(AppResources.LogoutConfirmation_GetUserPreference, appUser.FullName);
                return;
            }

            if (clearCacheOnLogout == false)
            {
                ConfirmationText = string.Format(AppResources.LogoutConfirmation_PolicySetToPreserveCache, appUser.FullName);
                return;
            }

            ConfirmationText = string.Format(AppResources.LogoutConfirmation, appUser.FullName, "MeldaRix", currentMountPoint);
        }
    }
}
