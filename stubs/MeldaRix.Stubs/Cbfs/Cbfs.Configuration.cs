// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Configuration and .Configuration.Cache), which is not in this repo.
using System;
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Cbfs.Configuration
{
    /// <summary>Where the content and metadata caches live.</summary>
    public interface ICacheRootPathProvider
    {
        string ContentCacheRootPath { get; }

        string MetadataCacheRootPath { get; }
    }

    /// <summary>Where files that could not be uploaded are kept.</summary>
    public class FileRecoveryOptions
    {
        public string RecoveryPath { get; set; } = string.Empty;
    }

    /// <summary>Where the error reports are sent.</summary>
    public class SentryErrorReportingOptions : MeldaRix.Client.Core.Services.ErrorReporting.ErrorReportingOptions
    {
        /// <summary>The maker's DSN is not shipped: empty turns sending off.</summary>
        public string? SentryDataSourceName { get; set; } = "";

        public string? Environment { get; set; }

        public string? SentryUserId { get; set; }
    }

    /// <summary>Upload sizes.</summary>
    public interface IFileUploaderSettings
    {
        long CloudNativeStandardUploadThreshold { get; }
    }
}

namespace MeldaRix.Client.Windows.Cbfs.Configuration.Cache
{
    /// <summary>Where the content cache lives.</summary>
    public interface IContentCachePathProvider
    {
        string CachePath { get; }
    }
}
