// Stand-in for the product's shared client core library (MeldaRix.Client.Core.Models), which is not in this repo.
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldaRix.Client.Core.Models
{
    /// <summary>
    /// How long a share link stays valid, in whole days; -1 means it never expires.
    /// </summary>
    public class ShareExpiration : IEquatable<ShareExpiration>
    {
        public static readonly ShareExpiration OneDay = new ShareExpiration(1);
        public static readonly ShareExpiration ThreeDays = new ShareExpiration(3);
        public static readonly ShareExpiration Week = new ShareExpiration(7);
        public static readonly ShareExpiration Month = new ShareExpiration(30);
        public static readonly ShareExpiration ThreeMonths = new ShareExpiration(90);
        public static readonly ShareExpiration SixMonths = new ShareExpiration(180);
        public static readonly ShareExpiration Year = new ShareExpiration(365);
        public static readonly ShareExpiration Never = new ShareExpiration(-1);

        private static readonly ShareExpiration[] Standard = { OneDay, ThreeDays, Week, Month, ThreeMonths, SixMonths, Year };

        public ShareExpiration(int expirationDays)
        {
            ExpirationDays = expirationDays < 0 ? -1 : expirationDays;
        }

        public int ExpirationDays { get; }

        /// <summary>
        /// The standard options that fit within <paramref name="maxExpirationDays"/> (a value below
        /// zero allows all and "never"), with the longest allowed option as the default.
        /// </summary>
        public static Tuple<List<ShareExpiration>, ShareExpiration> GetExpirationOptions(int maxExpirationDays)
        {
            var options = maxExpirationDays < 0
                ? Standard.Concat(new[] { Never }).ToList()
                : Standard.Where(o => o.ExpirationDays <= maxExpirationDays).ToList();

            if (maxExpirationDays > 0 && options.All(o => o.ExpirationDays != maxExpirationDays))
            {
                options.Add(new ShareExpiration(maxExpirationDays));
                options.Sort((a, b) => a.ExpirationDays.CompareTo(b.ExpirationDays));
            }

            if (options.Count == 0)
            {
                options.Add(OneDay);
            }

            var defaultOption = options.Contains(Never) ? Never : options[options.Count - 1];
            return Tuple.Create(options, defaultOption);
        }

        /// <summary>The option for an expiration date seen from <paramref name="now"/>.</summary>
        public static ShareExpiration FromExpirationDate(DateTime now, DateTime? expirationDate)
        {
            if (!expirationDate.HasValue || expirationDate.Value.Year >= 9999)
            {
                return Never;
            }

            var days = (int)Math.Ceiling((expirationDate.Value - now).TotalDays);
            return new ShareExpiration(Math.Max(days, 0));
        }

        public bool Equals(ShareExpiration? other)
        {
            return other is not null && other.ExpirationDays == ExpirationDays;
        }

        public override bool Equals(object? obj)
        {
            return Equals(obj as ShareExpiration);
        }

        public override int GetHashCode()
        {
            return ExpirationDays;
        }

        public static bool operator ==(ShareExpiration? left, ShareExpiration? right)
        {
            return left is null ? right is null : left.Equals(right);
        }

        public static bool operator !=(ShareExpiration? left, ShareExpiration? right)
        {
            return !(left == right);
        }

        public override string ToString()
        {
            return ExpirationDays < 0 ? "Never" : ExpirationDays == 1 ? "1 day" : ExpirationDays + " days";
        }
    }
}
