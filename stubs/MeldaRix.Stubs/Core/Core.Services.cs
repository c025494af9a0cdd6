// Stand-in for the product's shared client core library (MeldaRix.Client.Core.Services), which is not in this repo.
#nullable enable
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace MeldaRix.Client.Core.Services
{
    /// <summary>Priority of work queued on the UI thread.</summary>
    public enum UiDispatcherPriority
    {
        Normal,
        Low,
        High
    }

    /// <summary>Runs work on the UI thread.</summary>
    public interface IUIDispatcherService
    {
        void InitializeUiThread();

        void CheckBeginInvokeOnUI(Action action);

        void CheckBeginInvokeOnUI(Action action, UiDispatcherPriority priority);

        Task<bool> RunAsync(Action action);

        bool IsInitialized();
    }

    /// <summary>Breadcrumbs, handled exceptions and log upload.</summary>
    public interface IReportingService : IDisposable
    {
        string RequestId { get; }

        void SetMetadataForSession(KeyValuePair<string, string> metadata);

        void SetMetadataForSession(string key, string value);

        void SetMetadataForSession(KeyValuePair<Analytics.EventPropertyName, string> metadata);

        void SetMetadataForSession(Analytics.EventPropertyName key, string value);

        void LeaveBreadcrumb(string breadcrumb);

        void SetUsername(string username);

        void HandledException(Exception exception, bool isFatal = false, Dictionary<string, string>? extraLogData = null);

        Task<Stream> GetCompressedLogsAsync(bool includeDatabase);

        Task<string?> SendLogsAsync(string shareId, bool isFatal, string description, string? appVersion, bool includeDatabase = false, string? logId = null);

        IDisposable PushRequestId(string suffix);
    }

    /// <summary>Puts text on the system clipboard.</summary>
    public interface IClipboardService
    {
        void SetText(string text);

        void SetUri(Uri uri);
    }

    /// <summary>
    /// Marks a constructor parameter that the container fills with the key the instance was resolved with.
    /// </summary>
    [AttributeUsage(AttributeTargets.Parameter)]
    public sealed class ServiceKeyAttribute : Attribute
    {
    }
}
