/*
 * Looks up a localized warning from AppResources for a share's access level and access right type,
 * and returns an empty string when no warning applies. GetString uses a two-level table keyed
 * first by access level and then by right type. GetStringForEmail picks one of two flat tables, or
 * a fixed encryption message, based on the login and encryption flags. The shown code never
 * modifies the tables after the static initializer and reads them only through TryGetValue, so a
 * missing key gives an empty string rather than an exception.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Ui.Resources;
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
	public static class AccessLevelWarnings
	{
		/// <summary>
		/// The outer key is the access level and the inner key is the right type. EditOnline
		/// appears only under the two RequireLogin levels, so Anonymous or RequireUserInfo combined
		/// with EditOnline produces no warning.
		/// </summary>
		private static readonly Dictionary<ShareAccessLevel?, Dictionary<ShareAccessRightType?, string>> WarningStrings =
			new Dictionary<ShareAccessLevel?, Dictionary<ShareAccessRightType?, string>>
			{
				{
					ShareAccessLevel.Anonymous, new Dictionary<ShareAccessRightType?, string>
					{
						{ShareAccessRightType.ViewOnline, AppResources.ShareAccessOptionWarning_Link_Anonymous_View},
						{ShareAccessRightType.ViewWatermarked, AppResources.ShareAccessOptionWarning_Link_Anonymous_ViewWatermark},
						{ShareAccessRightType.DownloadWatermarked, AppResources.ShareAccessOptionWarning_Link_Anonymous_DownloadWatermark},
						{ShareAccessRightType.FullControl, AppResources.ShareAccessOptionWarning_Link_Anonymous_Download},
					}
				},
				{
					ShareAccessLevel.RequireUserInfo, new Dictionary<ShareAccessRightType?, string>
					{
						{ShareAccessRightType.ViewOnline, AppResources.ShareAccessOptionWarning_Link_RequireUserInfo_View},
						{ShareAccessRightType.ViewWatermarked, AppResources.ShareAccessOptionWarning_Link_RequireUserInfo_ViewWatermark},
						{ShareAccessRightType.DownloadWatermarked, AppResources.ShareAccessOptionWarning_Link_RequireUserInfo_DownloadWatermark},
						{ShareAccessRightType.FullControl, AppResources.ShareAccessOptionWarning_Link_RequireUserInfo_Download},
					}
				},
				{
					ShareAccessLevel.RequireLoginEmployeesAndClients, new Dictionary<ShareAccessRightType?, string>
					{
						{ShareAccessRightType.ViewOnline, AppResources.ShareAccessOptionWarning_Link_RequireLoginEmployeesAndClients_View},
						{ShareAccessRightType.ViewWatermarked, AppResources.ShareAccessOptionWarning_Link_RequireLoginEmployeesAndClients_ViewWatermark},
						{ShareAccessRightType.DownloadWatermarked, AppResources.ShareAccessOptionWarning_Link_RequireLoginEmployeesAndClients_DownloadWatermark},
						{ShareAccessRightType.FullControl, AppResources.ShareAccessOptionWarning_Link_RequireLoginEmployeesAndClients_Download},
						{ShareAccessRightType.EditOnline, AppResources.ShareAccessOptionWarning_Link_RequireLoginEmployeesAndClients_Edit},
					}
				},
				{
					ShareAccessLevel.RequireLoginEmployeesOnly, new Dictionary<ShareAccessRightType?, string>
					{
						{ShareAccessRightType.ViewOnline, AppResources.ShareAccessOptionWarning_Link_RequireLoginEmployeesOnly_View},
						{ShareAccessRightType.ViewWatermarked, AppResources.ShareAccessOptionWarning_Link_RequireLoginEmployeesOnly_ViewWatermark},
						{ShareAccessRightType.DownloadWatermarked, AppResources.ShareAccessOptionWarning_Link_RequireLoginEmployeesOnly_DownloadWatermark},
						{ShareAccessRightType.FullControl, AppResources.ShareAccessOptionWarning_Link_RequireLoginEmployeesOnly_Download},
						{ShareAccessRightType.EditOnline, AppResources.ShareAccessOptionWarning_Link_RequireLoginEmployeesOnly_Edit},
					}
				}
			};

		/// <summary>
		/// Used by GetStringForEmail whenever recipient login is required. It covers the same five
		/// right types as the RequireLogin link levels.
		/// </summary>
		private static readonly Dictionary<ShareAccessRightType?, string> RequireLoginAccessLevelWarnings =
			new Dictionary<ShareAccessRightType?, string>
			{
				{ShareAccessRightType.ViewOnline, AppResources.Share_EmailViewOnlySignIn},
				{ShareAccessRightType.ViewWatermarked, AppResources.Share_EmailViewOnlySignInWaterMark},
				{ShareAccessRightType.DownloadWatermarked, AppResources.Share_EmailDownLoadWaterMark},
				{ShareAccessRightType.FullControl, AppResources.Share_EmailDownLoadSignIn},
				{ShareAccessRightType.EditOnline, AppResources.Share_EmailEditSignIn},
			};

		/// <summary>
		/// Only ViewOnline and FullControl have entries, so any other right type on a non-login,
		/// non-encrypted email share yields an empty string.
		/// </summary>
		private static readonly Dictionary<ShareAccessRightType?, string> AnonymousAccessLevelWarnings =
			new Dictionary<ShareAccessRightType?, string>
			{
				{ShareAccessRightType.ViewOnline, AppResources.Share_EmailViewOnly},
				{ShareAccessRightType.FullControl, AppResources.Share_EmailDownLoad},
			};

		public static string GetString(ShareAccessLevel? accessLevel, ShareAccessRight accessRight)
		{
			// A null level, a null accessRight (through the ?. operator) or a null right type
			// skips both lookups.
			if (accessLevel == null || accessRight?.AccessRightType.Enum == null)
				return string.Empty;

			// Both lookups must succeed. For example, (Anonymous, EditOnline) finds the outer
			// entry but misses the inner one, so the result is empty.
			return WarningStrings.TryGetValue(accessLevel, out var permissionWarning)
				&& permissionWarning.TryGetValue(accessRight.AccessRightType.Enum, out var warningString)
				? warningString
				: string.Empty;
		}

		public static string GetStringForEmail(ShareAccessRight shareAccessRight, bool requireRecipientLogin, bool encryption)
		{
			string warningString = null;

			// The property pattern unwraps the nullable right type into a non-null permission.
			// When it is null, warningString stays null.
			if (shareAccessRight?.AccessRightType.Enum is { } permission)
			{
				// Login takes precedence over encryption. When login is not required but
				// encryption is on, the encryption message is returned whatever the right type is.
				if (requireRecipientLogin)
					_ = RequireLoginAccessLevelWarnings.TryGetValue(permission, out warningString);
				else if (encryption)
					warningString = AppResources.Share_EmailEncryptionWithoutSignIn;
				else
					_ = AnonymousAccessLevelWarnings.TryGetValue(permission, out warningString);
			}

			// A failed TryGetValue leaves the out value null, and that null is turned into an
			// empty string here.
			return warningString ?? string.Empty;
		}
	}
}
