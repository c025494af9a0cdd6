/*
 * Produces a copy of a share access right whose display text is replaced by a localized resource
 * string chosen from its type, leaving the input object untouched; every other listed property is
 * copied as is.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class ShareAccessRightExtensions
    {
        /// <summary>
        /// A property added to ShareAccessRight must be listed here too, or the copy leaves it at
        /// its default.
        /// </summary>
        public static ShareAccessRight WithUpdatedDisplayText(this ShareAccessRight accessRight) =>
            new ()
            {
                AccessRightType = accessRight.AccessRightType,
                DisplayText     = ConvertDisplayText(accessRight.DisplayText, accessRight.AccessRightType),
                Id              = accessRight.Id,
                IsEditable      = accessRight.IsEditable,
                IsViewOnly      = accessRight.IsViewOnly,
                IsWatermarked   = accessRight.IsWatermarked,
                RequiresLogin   = accessRight.RequiresLogin,
                RequiresStreamIds = accessRight.RequiresStreamIds,
                MetadataUrl     = accessRight.MetadataUrl,
                url             = accessRight.url,
                __type          = accessRight.__type
            };

        private static string ConvertDisplayText(string originalDisplayText, ShareAccessRightType? accessRightType)
        {
            if (!accessRightType.HasValue)
            {
                return originalDisplayText;
            }

            // Watermarked and plain variants share one label: FullControl and DownloadWatermarked
            // both show the Download text, and ViewOnline and ViewWatermarked both show the View
            // text.
            switch (accessRightType.Value)
            {
                case ShareAccessRightType.FullControl:
                case ShareAccessRightType.DownloadWatermarked:
                    return AppResources.Share_AccessRight_Download;
                case ShareAccessRightType.ViewOnline:
                case ShareAccessRightType.ViewWatermarked:
                    return AppResources.Share_AccessRight_View;
                case ShareAccessRightType.EditOnline:
                    return AppResources.Share_AccessRight_Edit;
                default:
                    // Any other type keeps the text already on the access right.
                    return originalDisplayText;
            }
        }
    }
}
