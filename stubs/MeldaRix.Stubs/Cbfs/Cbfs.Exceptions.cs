// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Exceptions), which is not in this repo.
using System;
using System.IO;

namespace MeldaRix.Client.Windows.Cbfs.Exceptions
{
    /// <summary>An item of the drive was not found at its path.</summary>
    public class VirtualFileNotFoundException : FileNotFoundException
    {
        public VirtualFileNotFoundException(string message, string path)
            : base(message, path)
        {
            Path = path;
        }

        public string Path { get; }
    }

    /// <summary>A download failed; carries the server's token and correlation id when known.</summary>
    public class DownloadException : Exception
    {
        public DownloadException(string message, string? downloadToken = null, string? correlationId = null, Exception? innerException = null)
            : base(message, innerException)
        {
            DownloadToken = downloadToken;
            CorrelationId = correlationId;
        }

        public string? DownloadToken { get; }

        public string? CorrelationId { get; }
    }

    /// <summary>The drive could not be mounted.</summary>
    public class DriveMountException : Exception
    {
        public DriveMountException(string message, MeldaRix.Client.Windows.Cbfs.Messages.DriveMountFailureReason failureReason, Exception? innerException = null)
            : base(message, innerException)
        {
            FailureReason = failureReason;
        }

        public MeldaRix.Client.Windows.Cbfs.Messages.DriveMountFailureReason FailureReason { get; }
    }

    /// <summary>The OIDC token at hand cannot be used for the call.</summary>
    public class OIDCTokenNotValidException : Exception
    {
        public OIDCTokenNotValidException(string message)
            : base(message)
        {
        }
    }

    /// <summary>A path could not be resolved to an item or location of the drive.</summary>
    public class PathResolutionException : Exception
    {
        public PathResolutionException(string message)
            : base(message)
        {
        }
    }

    /// <summary>The service could not install an app update.</summary>
    public class AppUpdateInstallException : Exception
    {
        public AppUpdateInstallException(string message, Exception? innerException = null)
            : base(message, innerException)
        {
        }
    }
}
