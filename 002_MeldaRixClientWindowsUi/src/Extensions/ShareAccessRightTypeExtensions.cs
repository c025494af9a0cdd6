/*
 * Toggles an access right type between its plain and watermarked forms; only
 * ViewOnline/ViewWatermarked and FullControl/DownloadWatermarked are paired, and every other type
 * passes through unchanged in both directions.
 */
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class ShareAccessRightTypeExtensions
    {
        /// <summary>
        /// Converts a non-watermarked <see cref="ShareAccessRightType" /> to a <see cref="ShareAccessRightType" /> matching the
        /// <paramref name="addWatermark" /> argument.
        /// </summary>
        public static ShareAccessRightType? Convert(this SafeEnum<ShareAccessRightType> accessRightType, bool addWatermark) => 
            Convert(accessRightType.Enum, addWatermark);

        /// <summary>
        /// Converts a non-watermarked <see cref="ShareAccessRightType" /> to a <see cref="ShareAccessRightType" /> matching the
        /// <paramref name="addWatermark" /> argument.
        /// </summary>
        public static ShareAccessRightType? Convert(this ShareAccessRightType? accessRightType, bool addWatermark)
        {
            if (!accessRightType.HasValue)
            {
                // For the nullable return type, default is null.
                return default;
            }

            if (addWatermark)
            {
                // Adding a watermark turns ViewOnline into ViewWatermarked and FullControl into
                // DownloadWatermarked, and returns an already watermarked type as is.
                switch (accessRightType)
                {
                    case ShareAccessRightType.ViewOnline:
                        return ShareAccessRightType.ViewWatermarked;
                    case ShareAccessRightType.FullControl:
                        return ShareAccessRightType.DownloadWatermarked;
                }

                return accessRightType;
            }

            // Removing a watermark undoes the mapping above, so Convert(FullControl, true)
            // followed by Convert(that result, false) returns FullControl; plain types stay plain.
            switch (accessRightType)
            {
                case ShareAccessRightType.ViewWatermarked:
                    return ShareAccessRightType.ViewOnline;
                case ShareAccessRightType.DownloadWatermarked:
                    return ShareAccessRightType.FullControl;
            }

            return accessRightType;
        }
    }
}
