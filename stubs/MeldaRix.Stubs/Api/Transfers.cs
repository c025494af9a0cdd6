// Stand-in for the product's API SDK (MeldaRix.Api.Client.Transfers), which is not in this repo.
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Api.Client.Transfers
{
    public struct TransferProgress
    {
        public TransferProgress(long bytesTransferred, long totalBytes, string transferId, bool complete = false)
        {
            BytesTransferred = bytesTransferred;
            TotalBytes = totalBytes;
            TransferId = transferId;
            Complete = complete;
        }

        public long BytesTransferred { get; set; }

        public long BytesRemaining => TotalBytes - BytesTransferred;

        public long TotalBytes { get; set; }

        public string TransferId { get; set; }

        public bool Complete { get; set; }
    }

    public class UploadSpecificationRequest
    {
        public Uri Parent { get; set; }

        public UploadMethod Method { get; set; } = UploadMethod.Standard;

        public string FileName { get; set; }

        public long FileSize { get; set; }

        public bool Raw { get; set; }

        public string Details { get; set; }

        public string Title { get; set; }

        public bool Overwrite { get; set; }

        public bool Notify { get; set; }

        public DateTime? ClientCreatedDate { get; set; }

        public DateTime? ClientModifiedDate { get; set; }
    }

    public class FileUploaderConfig
    {
        public string CorrelationID { get; set; } = Guid.NewGuid().ToString();

        public int NumberOfThreads { get; set; } = 1;

        public int PartSize { get; set; } = 4 * 1024 * 1024;
    }
}

namespace MeldaRix.Api.Client.Transfers.Uploaders
{
    using MeldaRix.Api.Client.Transfers;
    using MeldaRix.Stubs.Servers;

    /// <summary>
    /// Uploads a stream as a new file into the folder the request names, in the client's store (or
    /// into the share of the logs host it names, on the logs server), through the client's calls.
    /// </summary>
    public class FileUploader
    {
        private readonly InternalMeldaRixClient client;
        private readonly Stream stream;

        public FileUploader(InternalMeldaRixClient client, UploadSpecificationRequest request, Stream stream, FileUploaderConfig config = null)
        {
            this.client = client;
            UploadSpecificationRequest = request;
            this.stream = stream;
            Config = config ?? new FileUploaderConfig();
        }

        public UploadSpecificationRequest UploadSpecificationRequest { get; }

        public FileUploaderConfig Config { get; }

        public event EventHandler<TransferProgress> OnTransferProgress;

        public async Task<Models.File> UploadAsync(CancellationToken cancellationToken = default(CancellationToken))
        {
            var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer, 81920, cancellationToken).ConfigureAwait(false);
            // The upload is a call of the client, so the client's handling of refused calls (e.g. storage full) sees it.
            // An upload to the logs host goes to the logs server, every other one to the client's store.
            var upload = new Requests.Query<Models.File>(client, q => LogsServer.Serves(UploadSpecificationRequest.Parent) ? LogsServer.Upload(UploadSpecificationRequest, buffer.ToArray()) : client.Store.AddUploadedFile(UploadSpecificationRequest, buffer.ToArray())) { Entity = "Items", Action = "Upload", HttpMethod = "POST" };
            upload.Ids.Add(new Requests.ODataParameter("id", MeldaRixStore.IdFromUri(UploadSpecificationRequest.Parent)));
            var file = await client.ExecuteAsync(upload, cancellationToken).ConfigureAwait(false);
            OnTransferProgress?.Invoke(this, new TransferProgress(buffer.Length, buffer.Length, Config.CorrelationID, true));
            return file;
        }
    }
}
