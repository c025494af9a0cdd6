// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Configuration), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Configuration
{
    public interface ICacheRootPathProvider
    {
    }

    public class FileRecoveryOptions
    {
    }

    public class ErrorReportingOptions
    {
    }

    public class SentryErrorReportingOptions
    {
    }

    public interface IFileUploaderSettings
    {
    }
}
