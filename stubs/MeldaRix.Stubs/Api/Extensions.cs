// Stand-in for the product's API SDK (MeldaRix.Api.Client.Extensions), which is not in this repo.
using System;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Api.Client.Extensions
{
    public static class ItemExtensions
    {
        /// <summary>
        /// The storage provider an item lives in, read from the first segment of its address
        /// ("sf" for the product's own storage).
        /// </summary>
        public static string GetProvider(this ODataObject item)
        {
            var uri = item?.url;
            if (uri == null)
            {
                return "sf";
            }

            var segments = uri.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return segments.Length > 0 ? segments[0].ToLowerInvariant() : "sf";
        }
    }
}
