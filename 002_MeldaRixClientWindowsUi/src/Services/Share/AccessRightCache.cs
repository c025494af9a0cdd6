namespace MeldaRix.Client.Windows.Ui.Services.Share
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.Caching;
    using MeldaRix.Api.Client.Models;

    /// <summary>
    /// Caches Accessright Lists for a given user and ShareActionType, the cache item expires after 20 seconds.
    /// </summary>
    public static class AccessRightCache
    {
        /// <summary>
        /// One cache shared by the whole process, because the class is static.
        /// </summary>
        private static readonly MemoryCache Cache = new MemoryCache("AccessRights");
        private const int ExpirationSeconds = 20;

        /// <summary>
        /// Tries to retrieve the cached Accessrights by user id and shareactiontype, returns false if nothing is available in the cache.
        /// </summary>
        public static bool TryGetAccessRights(User user, ShareActionType shareActionType, out List<ShareAccessRight> accessRights)
        {
            accessRights = null;
            string key = CreateKey(user, shareActionType);

            // A missing, expired or differently typed entry all give false; the cached list itself
            // is returned, not a copy.
            if (Cache.Get(key) is List<ShareAccessRight> items)
            {
                accessRights = items;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adds a Accessright List to the cache for a given user and shareactiontype.
        /// </summary>
        public static void Add(User user, ShareActionType shareActionType, List<ShareAccessRight> accessRights)
        {
            string key = CreateKey(user, shareActionType);
            // MemoryCache.Add does not replace an existing key, so a fresh list is ignored until
            // the old entry expires or is removed; the entry expires 20 seconds after it is added,
            // however often it is read.
            Cache.Add(key, accessRights, new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.Now.AddSeconds(ExpirationSeconds) });
        }

        /// <summary>
        /// Removes a cacheitem given user and shareactiontype.
        /// </summary>
        public static void Remove(User user, ShareActionType shareActionType)
        {
            string key = CreateKey(user, shareActionType);
            Cache.Remove(key);
        }

        private static string CreateKey(User user, ShareActionType shareActionType)
        {
            // A null user or null Id shares the key "none", so all such calls hit the same entry
            // for each share action type.
            return $"{user?.Id ?? "none"}-{shareActionType}";
        }
    }
}
