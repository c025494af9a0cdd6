// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Extensions), which is not in this repo.
using System;
using System.Globalization;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Windows.Models.App;

namespace MeldaRix.Client.Windows.Cbfs.Extensions
{
    /// <summary>Facts about OAuth tokens.</summary>
    public static class OAuthTokenExtensions
    {
        /// <summary>A token counts as almost expired this long before its end.</summary>
        public static readonly TimeSpan ExpiryMargin = TimeSpan.FromMinutes(5);

        /// <summary>
        /// An OIDC token came with an id token, or is the identity provider's client token (the
        /// anonymous one): an access token that names no account.
        /// </summary>
        public static bool IsOidcToken(this OAuthToken token)
        {
            return (token?.Properties != null && token.Properties.TryGetValue("id_token", out string idToken) && !string.IsNullOrEmpty(idToken))
                || (!string.IsNullOrEmpty(token?.AccessToken) && string.IsNullOrEmpty(token.Subdomain));
        }

        /// <summary>
        /// True when the token ends within <see cref="ExpiryMargin"/>: by its "expires_at" property
        /// (Unix seconds) when it has one, otherwise by its lifetime.
        /// </summary>
        public static bool TokenAlmostExpired(this OAuthToken token)
        {
            if (token == null)
            {
                return true;
            }

            if (token.Properties != null
                && token.Properties.TryGetValue("expires_at", out string expiresAt)
                && long.TryParse(expiresAt, NumberStyles.Integer, CultureInfo.InvariantCulture, out long unixSeconds))
            {
                return DateTimeOffset.FromUnixTimeSeconds(unixSeconds) - DateTimeOffset.UtcNow <= ExpiryMargin;
            }

            return TimeSpan.FromSeconds(token.ExpiresIn) <= ExpiryMargin;
        }

        /// <summary>Sets the token's subdomain to the given one when that is set and differs.</summary>
        public static void ReplaceSubdomainIfNeeded(this OAuthToken token, string subdomain)
        {
            if (token != null && !string.IsNullOrEmpty(subdomain)
                && !string.Equals(token.Subdomain, subdomain, StringComparison.OrdinalIgnoreCase))
            {
                token.Subdomain = subdomain;
            }
        }
    }

    /// <summary>Rewrites request URIs between hosts and between the v3 API and the desktop back end.</summary>
    public static class UriExtensions
    {
        public const string V3BasePath = "/sf/v3/";
        public const string BffBasePath = "/bff/v3/";

        public static Uri ReplaceV3BaseUriToBFFBaseUri(this Uri uri) => ReplacePath(uri, V3BasePath, BffBasePath);

        public static Uri ReplaceBFFBaseUriToV3BaseUri(this Uri uri) => ReplacePath(uri, BffBasePath, V3BasePath);

        private static Uri ReplacePath(Uri uri, string from, string to)
        {
            if (uri == null || !uri.IsAbsoluteUri)
            {
                return uri!;
            }

            var builder = new UriBuilder(uri);
            if (builder.Path.StartsWith(from, StringComparison.OrdinalIgnoreCase))
            {
                builder.Path = to + builder.Path.Substring(from.Length);
            }

            return builder.Uri;
        }
    }

    /// <summary>Finds exceptions of a type in an exception and its inner exceptions.</summary>
    public static class ExceptionExtensions
    {
        public static bool IsOfType<T>(this Exception exception)
            where T : Exception
        {
            return MeldaRix.Client.Core.Extensions.ExceptionExtensions.GetExceptionIfOfType<T>(exception) != null;
        }

    }

    /// <summary>Kinds of the drive's items: v3 (file-sharing service) items and storage-service (Oakwood) items.</summary>
    public static class FileSystemItemExtensions
    {

        /// <summary>A folder right below the root: a storage container.</summary>
        public static bool IsTopLevelContainerFolder(this FileSystemOakwoodFolder folder) => folder != null && folder.ParentPath.IsRoot;

        /// <summary>A legacy container has a rid without a container prefix ("container:...").</summary>
        public static bool IsLegacyContainer(this FileSystemOakwoodFolder folder) => folder != null && folder.Rid.IsLeafResourceLegacyFile();

        /// <summary>A legacy resource has a rid without a container prefix ("container:...").</summary>
        public static bool IsLeafResourceLegacyFile(this string rid) => !string.IsNullOrEmpty(rid) && rid.IndexOf(':') < 0;
    }

    /// <summary>Facts about folders of the file-sharing service.</summary>
    public static class FolderExtensions
    {
        /// <summary>The root of a connector (ids of connector items start with "c-"): a connector folder whose parent is not one.</summary>
        public static bool IsConnectorRoot(this Folder folder)
        {
            return folder?.Id != null
                && folder.Id.StartsWith("c-", StringComparison.OrdinalIgnoreCase)
                && (folder.Parent?.Id == null || !folder.Parent.Id.StartsWith("c-", StringComparison.OrdinalIgnoreCase));
        }
    }
}
