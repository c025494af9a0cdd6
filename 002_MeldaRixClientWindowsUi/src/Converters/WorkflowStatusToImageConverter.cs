/*
 * Maps a workflow view model to its status icon through ItemIconCache.GetDrawingImage. Cancelled,
 * completed and rejected workflows each have a fixed icon. An in-progress workflow shows the
 * requested-change icon if any participant has requested a change, and the in-progress icon
 * otherwise. Null input and any status outside these four give no image.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class WorkflowStatusToImageConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var viewModel = value as WorkflowViewModel;
            if (viewModel == null)
            {
                return null;
            }

            switch (viewModel.Status)
            {
                // The switch reads the workflow-level status only; participant statuses matter
                // just in the InProgress case.
                case WorkflowStatus.Cancelled:
                    return ItemIconCache.GetDrawingImage(ImageResources.ApprovalIcons.Cancelled);
                case WorkflowStatus.Completed:
                    return ItemIconCache.GetDrawingImage(ImageResources.ApprovalIcons.Approved);
                case WorkflowStatus.Rejected:
                    return ItemIconCache.GetDrawingImage(ImageResources.ApprovalIcons.Rejected);
                case WorkflowStatus.InProgress:
                    // Without a participant list, an in-progress workflow keeps the plain
                    // in-progress icon.
                    if (viewModel.Workflow.Participants != null)
                    {
                        // One participant with RequestedChange is enough to switch the icon for
                        // the whole workflow.
                        if (viewModel.Workflow.Participants.Any(p => p.Status == WorkflowStatus.RequestedChange))
                        {
                            return ItemIconCache.GetDrawingImage(ImageResources.ApprovalIcons.RequestedChange);
                        }
                    }

                    return ItemIconCache.GetDrawingImage(ImageResources.ApprovalIcons.InProgress);
                // Statuses not listed, including RequestedChange on the workflow itself, return no
                // image.
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
