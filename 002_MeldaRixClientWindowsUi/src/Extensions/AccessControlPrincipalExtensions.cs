/*
 * Case-insensitive substring filters over access-control principals that use the current culture's
 * comparison rules. Both return true for null or empty search text, so an empty filter matches
 * every principal.
 */
using System.Globalization;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class AccessControlPrincipalExtensions
    {
        public static bool NameMatches(this Principal principal, string searchText)
        {
            if (string.IsNullOrEmpty(searchText)) return true;

            // Users are matched on FullName and groups on Name; a principal of any other type
            // never matches non-empty text.
            if (principal is User user && CultureInfo.CurrentCulture.CompareInfo.IndexOf(user.FullName, searchText, CompareOptions.IgnoreCase) >= 0) return true;
            if (principal is Group group && CultureInfo.CurrentCulture.CompareInfo.IndexOf(group.Name, searchText, CompareOptions.IgnoreCase) >= 0) return true;

            return false;
        }

        public static bool EmailMatches(this Principal principal, string searchtext)
        {
            if (string.IsNullOrEmpty(searchtext)) return true;

            // A principal with no email fails this filter for any non-empty text.
            if (principal is User user && !string.IsNullOrEmpty(user?.Email) &&
                CultureInfo.CurrentCulture.CompareInfo.IndexOf(user.Email, searchtext, CompareOptions.IgnoreCase) >= 0)
                return true;

            if (principal is Group group && !string.IsNullOrEmpty(group?.Email) &&
                CultureInfo.CurrentCulture.CompareInfo.IndexOf(group.Email, searchtext, CompareOptions.IgnoreCase) >= 0)
                return true;

            return false;
        }
    }
}
