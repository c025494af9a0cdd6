// Stand-in for the logs server (sflogs.{control plane}), to which the client uploads its compressed logs and
// which can't be had here. The API uploader hands it every upload whose parent is on the logs host.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Transfers;

namespace MeldaRix.Stubs.Servers
{
    /// <summary>
    /// The logs server: keeps what is uploaded to a share of its host (the share made on first use,
    /// whatever its id) as a file of that share under the name the client gives.
    /// </summary>
    public static class LogsServer
    {
        private static readonly ConcurrentDictionary<string, ConcurrentDictionary<string, byte[]>> Shares = new ConcurrentDictionary<string, ConcurrentDictionary<string, byte[]>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Whether the address is on the logs host (its first label is "sflogs").</summary>
        public static bool Serves(Uri uri) => string.Equals(uri?.Host.Split('.')[0], "sflogs", StringComparison.OrdinalIgnoreCase);

        /// <summary>Keeps the upload as a file of the share its parent names.</summary>
        public static File Upload(UploadSpecificationRequest request, byte[] data)
        {
            Shares.GetOrAdd(MeldaRixStore.IdFromUri(request.Parent), _ => new ConcurrentDictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase))[request.FileName] = data;
            return new File { Id = Guid.NewGuid().ToString("N"), Name = request.FileName, FileName = request.FileName, Description = request.Details, FileSizeBytes = data.LongLength };
        }

        /// <summary>The files of the share, by name, with their contents (none before its first upload).</summary>
        public static IReadOnlyDictionary<string, byte[]> FilesOf(string shareId)
        {
            return Shares.TryGetValue(shareId, out var files) ? files : new ConcurrentDictionary<string, byte[]>();
        }
    }
}
