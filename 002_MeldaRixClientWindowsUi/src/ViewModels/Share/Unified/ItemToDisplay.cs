/*
 * Wraps an Item for display in a share view and tracks its upload progress and status through
 * MvvmLight change notifications. UploadPercentage-style members (UploadProgressPercentage,
 * UploadProgressMessage, HasUploadError, UploadErrorMessage) have no backing fields and are
 * computed on every read. For that reason, the setters of UploadProgress and UploadStatusMessage
 * also raise change events for the properties derived from them.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Client.Windows.Cbfs.Transfer.Messages;
using GalaSoft.MvvmLight;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Resources;


namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;

public class ItemToDisplay : ObservableObject
{
	private TransferProgress? uploadProgress = null;

	private bool uploadInProgress = false;

	private TransferStatusMessage? uploadStatusMessage = null;

	public Item Item { get; set; }

	public string? TransferQueueItemId { get; set; }

	public TransferProgress? UploadProgress
	{
		get
		{
			return uploadProgress;
		}
		set
		{
			// Set returns true only when the value actually changed, so the derived notifications
			// fire only then.
			if (Set(nameof(UploadProgress), ref uploadProgress, value))
			{
                RaisePropertyChanged(nameof(UploadProgressPercentage));
                RaisePropertyChanged(nameof(UploadProgressMessage));
            }
		}
	}

	public double UploadProgressPercentage
	{
		get
		{
			if (UploadProgress.HasValue)
			{
				// The casts make the division fractional. For example, 512 of 2048 bytes gives 512
				// / 2048 * 100 = 25.0.
				return (double)UploadProgress.Value.BytesTransferred / (double)UploadProgress.Value.TotalBytes * 100.0;
			}
			// Before any progress has been reported, the percentage reads as 0.
			return 0.0;
		}
	}

	public string UploadProgressMessage
	{
		get
		{
			if (UploadProgress.HasValue)
			{
				// The transferred and total byte counts fill the resource's format placeholders in
				// that order.
				return string.Format(AppResources.Upload_TransferredSizeLabel, UploadProgress.Value.BytesTransferred, UploadProgress.Value.TotalBytes);
			}

            return string.Empty;
        }
	}

	public MountPointPath? Path { get; set; }

	public bool UploadInProgress
	{
		get
		{
			return uploadInProgress;
		}
		set
		{
            Set(nameof(UploadInProgress), ref uploadInProgress, value);
        }
	}

    public TransferStatusMessage? UploadStatusMessage
	{
		get
		{
			return uploadStatusMessage;
		}
		set
		{
            if (Set(nameof(UploadStatusMessage), ref uploadStatusMessage, value))
            {
                RaisePropertyChanged(nameof(HasUploadError));
                RaisePropertyChanged(nameof(UploadErrorMessage));
            }
        }
	}

    /// <summary>
    /// An error counts only when its message has non-whitespace text. A null status or a null
    /// ErrorMessage becomes an empty string and so shows no error.
    /// </summary>
    public bool HasUploadError => !string.IsNullOrWhiteSpace(UploadErrorMessage);

    public string UploadErrorMessage => UploadStatusMessage?.ErrorMessage ?? string.Empty;
}
