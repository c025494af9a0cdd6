/*
 * Builds an in-memory folder object for the user's file box, with fixed identifiers, a permission
 * set, a server URL from the API client's alias lookup, and an expiration period from the
 * signed-in user's account preferences or a 180-day fallback. GetBox sets that period last by
 * calling GetBoxExpirationDays, and neither method keeps state between calls.
 */
using MeldaRix.Client.Services;
using MeldaRix.Client.Core.Services;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Converters;
using MeldaRix.Api.Client.Enums;
using MeldaRix.Api.Client.Entities;
using System.Web;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
    public class BoxActions : IBoxActions
    {
        /// <summary>
        /// Returns Box item
        /// </summary>
        /// <param name="appService">App service</param>
        /// <returns>Box item</returns>
        public Folder GetBox(IAppService appService, IIdentityService identityService)
        {
            // The cast throws unless the factory's "Folder" entry yields a Folder.
            Folder box = (Folder)ODataFactory.GetInstance().Create("Folder");

            box.Name = CoreAppResources.Current.Folder_FileBox;
            box.FileName = CoreAppResources.Current.Folder_FileBox;
            box.Info = new ItemInfo
            {
                CanDeleteChildItems = true,
                CanDownload = true,
                CanManagePermissions = false,
                CanEditFolderOpts = false,
                CanSend = true,
                CanView = true,
                CanUpload = true
            };
            box.Id = "box";
            box.url = appService.MeldaRixClient.Items.GetAlias(ItemAlias.Box);
            box.Path = "/box";
            box.StreamID = "box";

            box.ExpirationDays = GetBoxExpirationDays(identityService);
            return box;
        }

		public int GetBoxExpirationDays(IIdentityService identityService)
		{
			int defaultExpirationDays = 180;
			User appUser = identityService.AppUser;

			// If the user preferences contain a valid expiration date it'll use the account preference.
			if (appUser.Account?.Preferences != null)
			{
				// A null preference becomes -1, so both null and an explicit -1 fall through to
				// 180; any other value, even 0 or another negative, is returned unchanged, e.g. 30
				// gives 30.
				int userExpirationDays = appUser.Account.Preferences.ExpirationDays ?? -1;
				if (userExpirationDays != -1)
				{
					return userExpirationDays;
				}
			}

			// If not, return the default Box expiration date.
			return defaultExpirationDays;
		}
	}
}
