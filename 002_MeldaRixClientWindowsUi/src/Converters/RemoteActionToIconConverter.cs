/*
 * Picks the icon for a remote action entry from two bound values, an item type and a FileName.
 * Files get an icon derived from their path, and every other item type except None gets the folder
 * icon. Missing, short or mistyped input produces no image.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using RemoteAction = MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class RemoteActionToIconConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // At least two values are needed; extra values beyond the first two are ignored.
            if (values.Length < 2)
            {
                return null;
            }

            if (!(values[0] is RemoteAction.ItemType itemType))
            {
                return null;
            }

            if (!(values[1] is FileName filePath))
            {
                return null;
            }

            // None means there is nothing to show, so no icon is drawn.
            if (itemType == RemoteAction.ItemType.None)
            {
                return null;
            }

            if (itemType == RemoteAction.ItemType.File)
            {
                // The path's text form drives the choice of image, so files with the same path
                // resolve to the same icon source.
                return ItemIconCache.GetDrawingImage(ItemIconHelper.GetImageFromFilePath(filePath.ToString()));
            }

            // Any item type other than None or File falls through to the folder icon.
            return ItemIconCache.GetDrawingImage(ImageResources.FolderIcon);
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
