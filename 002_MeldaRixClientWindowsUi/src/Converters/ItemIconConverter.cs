/*
 * Picks an icon image for whatever a row binds to. Workflows get the request-list icon or an icon
 * chosen from their file name. API OData objects and local file-system items get an icon from
 * their own data, and plain strings are treated as file paths. Each image comes through
 * ItemIconCache.GetDrawingImage, and any other value gives null.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Windows.Data;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class ItemIconConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var workflowVm = value as WorkflowViewModel;
            // A workflow view model with no workflow falls through to the type checks below and
            // yields null unless it matches one of them.
            if (workflowVm?.Workflow != null)
            {
                if (workflowVm.Workflow.WorkflowType == WorkflowType.RequestList)
                {
                    return ItemIconCache.GetDrawingImage(ItemIconHelper.GetImageUri(ItemIconId.RequestList));
                }

                return ItemIconCache.GetDrawingImage(ItemIconHelper.GetImageFromFilePath(workflowVm.FileName));
            }

            // The is test is false for null, so a null value reaches the final return.
            if (value is ODataObject)
            {
                return ItemIconCache.GetDrawingImage(ItemIconHelper.GetImageUri(value as ODataObject));
            }

            if (value is string)
            {
                return ItemIconCache.GetDrawingImage(ItemIconHelper.GetImageFromFilePath((string) value));
            }

            var fileSystemOakwoodItem = value as FileSystemOakwoodItem;
            if (fileSystemOakwoodItem != null)
            {
                // The item is passed as IFileSystemOakwoodItem, which decides which GetImageUri
                // overload is called.
                return ItemIconCache.GetDrawingImage(ItemIconHelper.GetImageUri((IFileSystemOakwoodItem)fileSystemOakwoodItem));
            }

            return null;
        }
        
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
