// Stand-in for the product's shared client messages (MeldaRix.Client.Messages), which is not in this repo.
using System;
using System.Collections.Generic;

namespace MeldaRix.Client.Messages
{
    public class SendLogsStartMessage
    {
    }

    public class SendLogsCompleteMessage
    {
        public SendLogsCompleteMessage(string receiptId)
        {
            ReceiptId = receiptId;
        }

        /// <summary>
        /// The id under which the uploaded logs were received.
        /// </summary>
        public string ReceiptId { get; }
    }

    public class CheckInCompleteMessage
    {
        public CheckInCompleteMessage(MeldaRix.Api.Client.Models.File file)
        {
            File = file;
        }

        public MeldaRix.Api.Client.Models.File File { get; }
    }

    public class CheckOutCompleteMessage
    {
        public CheckOutCompleteMessage(MeldaRix.Api.Client.Models.File file)
        {
            File = file;
        }

        public MeldaRix.Api.Client.Models.File File { get; }
    }

    public class DiscardCheckOutCompleteMessage
    {
        public DiscardCheckOutCompleteMessage(MeldaRix.Api.Client.Models.File file)
        {
            File = file;
        }

        public MeldaRix.Api.Client.Models.File File { get; }
    }

    public class ConnectorAuthMessage
    {
    }

    /// <summary>
    /// Asks for a web page of the account to be opened in the browser.
    /// </summary>
    public class OpenInWebMessage
    {
        public OpenInWebMessage(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    public class OpenLinkMessage
    {
        public OpenLinkMessage(MeldaRix.Api.Client.Models.WorkflowLink link)
        {
            Link = link;
        }

        public MeldaRix.Api.Client.Models.WorkflowLink Link { get; }
    }

    public class RequestFileCompleteMessage
    {
    }

    /// <summary>
    /// Items were shared by e-mail.
    /// </summary>
    public class SendItemsCompleteMessage
    {
        public SendItemsCompleteMessage(IList<MeldaRix.Api.Client.Models.Item> items, bool success)
        {
            Items = items ?? new List<MeldaRix.Api.Client.Models.Item>();
            Success = success;
        }

        public IList<MeldaRix.Api.Client.Models.Item> Items { get; }

        public bool Success { get; }
    }

    public class SpaceFreedNotificationMessage
    {
    }

    public class StartWebPopAuthMessage
    {
    }

    /// <summary>
    /// An item was added to or removed from the favourites; its Favorite tells which.
    /// </summary>
    public class ToggleFavoriteMessage
    {
        public ToggleFavoriteMessage(MeldaRix.Api.Client.Models.Item item)
        {
            Item = item;
        }

        public MeldaRix.Api.Client.Models.Item Item { get; }
    }

    public class UploadFileCompleteMessage
    {
        public UploadFileCompleteMessage(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }
    }
}
