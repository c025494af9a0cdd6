// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Transfer.Models), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Transfer.Models
{
    public enum TransferType
    {
    }

    public class TransferQueueItem
    {
    }

    public class TransferQueueItemTask
    {
    }

    public class UploadQueueItem
    {
    }

    public class ExternalUploadQueueItem
    {
    }

    public class ExternalDownloadQueueItem
    {
    }
}
