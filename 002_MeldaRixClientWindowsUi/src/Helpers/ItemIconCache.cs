/*
 * Caches DrawingImages built from SVG URIs in a named MemoryCache keyed by the URI string, with a
 * five-minute sliding expiration, so an icon stays cached while it keeps being requested.
 */
using System;
using System.Runtime.Caching;
using System.Windows.Media;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public static class ItemIconCache
    {
        private static readonly MemoryCache Cache;

        private static readonly CacheItemPolicy CachePolicy;

        static ItemIconCache()
        {
            CachePolicy = new CacheItemPolicy()
                              {
                                  SlidingExpiration = TimeSpan.FromMinutes(5)
                              };
            Cache = new MemoryCache("ItemIcons");
        }

        public static DrawingImage GetDrawingImage(Uri uri)
        {
            var key = uri.ToString();
            var drawing = Cache.Get(key) as DrawingImage;
            if (drawing != null)
            {
                return drawing;
            }

            drawing = SvgImage.FromUri(uri);
            // MemoryCache.Add keeps an existing entry, so if another caller stored the same key in
            // the meantime this drawing is returned but not cached.
            Cache.Add(key, drawing, CachePolicy);
            return drawing;
        }
    }
}
