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

    public class ConnectorAuthMessage
    {
    }

    public class OpenLinkMessage
    {
        public OpenLinkMessage(MeldaRix.Api.Client.Models.WorkflowLink link)
        {
            Link = link;
        }

        public MeldaRix.Api.Client.Models.WorkflowLink Link { get; }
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
