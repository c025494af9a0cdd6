/*
 * Turns an access-control entry into the name shown for its principal. A group shows its name. A
 * user shows a formatted display name and falls back to their email when that is blank. A user
 * counts as owner when the entry says so or they are a super user. Being owner picks the owner
 * name format and, in the email fallback, appends the owner label in parentheses.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class AccessControlNameConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var accessControl = (AccessControl)value;
            var group = accessControl.Principal as Group;
            if (group != null)
            {
                return group.Name;
            }

            var user = accessControl.Principal as User;
            if (user == null)
            {
                return null;
            }

            // Only an explicit true on IsOwner counts; a null or false value still lets a super
            // user be treated as owner.
            bool isOwner = accessControl.IsOwner == true || user.IsSuperUser();
            string displayName = new FormattedDisplayNameHelper(user).GetDisplayName(isOwner ? AppResources.FolderPermission_OwnerName : AppResources.DisplayName_LastFirst, false);
            if (!string.IsNullOrWhiteSpace(displayName))
            {
                return displayName;
            }

            if (!isOwner)
            {
                return user.Email;
            }

            return user.Email + " (" + AppResources.Owner + ")";
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
