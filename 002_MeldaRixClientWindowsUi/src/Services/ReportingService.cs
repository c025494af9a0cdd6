/*
 * Serves as the app's entry point for diagnostics. It logs every handled exception locally,
 * filters some out, and forwards the rest to the error reporting service; session metadata goes to
 * the error reporter and, for typed keys, to analytics as well. It listens for connection changes
 * and records the connection mode as session metadata only when the mode actually changes. It also
 * uploads compressed logs to a share on the production logs host, and it tags log output with
 * per-flow request ids held in async-local state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Core.Services.ErrorReporting;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Client.Services;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Client.Sync.AppModel;
using System.Threading;

namespace MeldaRix.Client.Windows.Ui.Services;

public class ReportingService : IReportingService, IDisposable
{
    private const string AnalyticsLogPrefix = "[Analytics] ";
    private const string ErrorServiceLogPrefix = "[BugSense] ";
    /// <summary>
    /// Computed once during static initialization from the production environment entry; if no such
    /// entry exists, First throws and the type fails to initialize.
    /// </summary>
    public static readonly string BaseUriForSfLogs = "sflogs." + GetApiControlPlaneForSfLogs();

    private ILogger Logger { get; }

    private IErrorReportingService ErrorReportingService { get; }
    private IAnalyticsService AnalyticsService { get; }
    private ICompressionService CompressionService { get; }
    private IConnectionService ConnectionService { get; }

    private string? logUri;
    /// <summary>
    /// Lazy so the app service is resolved only when a log upload first needs its client.
    /// </summary>
    private readonly Lazy<IAppService> appServiceLazy;
    private readonly IIdentityService identityService;
    private IAppService AppService => appServiceLazy.Value;
    /// <summary>
    /// Starts at the enum's default value, so a first change event whose mode equals that default
    /// counts as no change.
    /// </summary>
    private ConnectionMode currentConnectionMode;
    private bool disposedValue;
    public string RequestId => requestId.Value;
    /// <summary>
    /// AsyncLocal gives each asynchronous flow its own value, seen by code that runs later in the
    /// same flow; values set in a child flow do not flow back to the parent.
    /// </summary>
    private readonly AsyncLocal<string?> requestId = new AsyncLocal<string?>();

    public ReportingService(Lazy<IAppService> appService, ILogger logger,
        IErrorReportingService errorReportingService, IAnalyticsService analyticsService, IConnectionService connectionService,
        ICompressionService compressionService, IIdentityService identityService)
    {
        appServiceLazy = appService;
        Logger = logger;
        ErrorReportingService = errorReportingService;
        AnalyticsService = analyticsService;
        ConnectionService = connectionService;
        CompressionService = compressionService;
        this.identityService = identityService;

        connectionService.ConnectionChanged += ConnectionModeChanged;
    }

    public void SetMetadataForSession(KeyValuePair<string, string> metadata)
    {
        // Forwards to the string overload, so plain string metadata reaches only the error
        // reporter, not analytics.
        SetMetadataForSession(metadata.Key, metadata.Value);
    }

    public void SetMetadataForSession(string key, string value)
    {
        ErrorReportingService.SetMetadata(key, value);
        Logger.Debug(ErrorServiceLogPrefix + "Metadata: " + key + "=" + value);
    }

    public void SetMetadataForSession(KeyValuePair<EventPropertyName, string> metadata)
    {
        SetMetadataForSession(metadata.Key, metadata.Value);
    }

    public void SetMetadataForSession(EventPropertyName key, string value)
    {
        // Typed keys go to both analytics and error reporting, with the enum name as the
        // error-reporting key.
        this.AnalyticsService.SetPendoEventSystemProperty(key, value);
        ErrorReportingService.SetMetadata(key.ToString(), value);
        Logger.Info(string.Format("{0}Metadata: {1}={2}", AnalyticsLogPrefix, key, value));
    }

    public void LeaveBreadcrumb(string breadcrumb)
    {
        // Breadcrumbs go only to the local log, at debug level.
        Logger.Debug(ErrorServiceLogPrefix + "Breadcrumb: " + breadcrumb);
    }

    public void SetUsername(string username)
    {
        ErrorReportingService.SetUsername(username);
    }

    public void HandledException(Exception exception, bool isFatal, Dictionary<string, string>? extraLogData = null)
    {
        // Every exception is logged locally first, including those the checks below keep from the
        // backend.
        if (isFatal)
        {
            Logger.Fatal(exception, exception.Message);
        }
        else
        {
            Logger.Error(exception, exception.Message);
        }

        // don't send any handled exceptions to the error reporting backend when debugging
        if (!isFatal && System.Diagnostics.Debugger.IsAttached)
        {
            return;
        }

        if (exception is WebAuthenticationException)
        {
            // prevent exception-reporting from adding tons of pending requests to this failing auth.
            return;
        }

        ErrorReportingService.HandledException(exception, isFatal, extraLogData);
    }

    public void NewSession(ILocalUser localUser)
    {
        AnalyticsService.NewSession(localUser, GetCurrentConnectionMode(ConnectionService));
        // The subdomain is handed to the error reporter so that later reports can carry it.
        ErrorReportingService.SetSubDomain(localUser.Subdomain);
        Logger.Info($"{AnalyticsLogPrefix}NewSession: {localUser.AppControlPlane}, {localUser.ApiControlPlane}, {localUser.Subdomain}, Connection={GetCurrentConnectionMode(ConnectionService)}");
    }

    public Task<Stream> GetCompressedLogsAsync(bool includeDatabase)
    {
        return CompressionService.GetCompressedLogs(includeDatabase);
    }

    public async Task<string?> SendLogsAsync(string shareId, bool isFatal, string description, string? appVersion, bool includeDatabase = false, string? logId = null)
    {
        // The template is built once and reused, with {0} replaced by the share id.
        logUri ??= "https://" + BaseUriForSfLogs + "/sf/v3/Shares({0})";
        var shareUrl = string.Format(logUri, shareId);


        var fileNameBuilder = new StringBuilder();
        // Without a given logId, the first six characters of a new GUID become the receipt id
        // returned to the caller.
        var logReceiptId = logId ?? Guid.NewGuid().ToString().Substring(0, 6);
        fileNameBuilder.Append(logReceiptId);
        fileNameBuilder.Append("_");
        // Version, email and subdomain are each appended with a trailing underscore only when
        // non-empty, so the name is the receipt id, the present segments, the UTC time as
        // yyyyMMdd_HHmmss, then .zip.
        if (!string.IsNullOrEmpty(appVersion))
        {
            fileNameBuilder.Append(appVersion);
            fileNameBuilder.Append("_");
        }
        if (!string.IsNullOrWhiteSpace(identityService.AppUser?.Email))
        {
            fileNameBuilder.Append(identityService.AppUser.Email);
            fileNameBuilder.Append("_");
        }
        var localUser = identityService.LocalUser;
        if (!string.IsNullOrWhiteSpace(localUser?.Subdomain))
        {
            fileNameBuilder.Append(localUser.Subdomain);
            fileNameBuilder.Append("_");
        }
        fileNameBuilder.Append(DateTimeOffset.UtcNow.ToString("yyyyMMdd_HHmmss"));
        fileNameBuilder.Append(".zip");

        // FileSize reads stream.Length, which requires a seekable stream.
        var stream = await GetCompressedLogsAsync(includeDatabase);
        var uploadSpecRequest = new UploadSpecificationRequest
        {
            Parent = new Uri(shareUrl),
            Method = UploadMethod.Threaded,
            FileName = fileNameBuilder.ToString(),
            FileSize = stream.Length,
            Raw = true,
            Details = description
        };
        var fileUploader = AppService.MeldaRixClient.GetFileUploader(uploadSpecRequest, stream);
        await fileUploader.UploadAsync();
        // The compressed file is deleted only after the upload completes; if the upload throws,
        // the exception propagates before this line runs.
        await CompressionService.DeleteCompressedFile();

        return logReceiptId;
    }

    public IDisposable PushRequestId(string suffix)
    {
        // The id is the next correlation id, the suffix and a trailing separator, stored both in
        // the async-local value and as a Serilog context property; disposing the returned handle
        // removes only the Serilog property and leaves RequestId set in this flow.
        var newRequestId = CorrelationIdGenerator.GetNextId() + "-" + suffix + "| ";
        requestId.Value = newRequestId;
        return Serilog.Context.LogContext.PushProperty("RequestId", newRequestId);
    }

    private static ConnectionMode GetCurrentConnectionMode(IConnectionService connectionService)
    {
        ConnectionMode result;
        // Offline takes precedence; when connected, having both Wi-Fi and cellular gives the
        // combined mode, and having neither falls back to the generic Online mode.
        if (!connectionService.IsConnected())
        {
            result = ConnectionMode.Offline;
        }
        else
        {
            bool hasWifi = connectionService.IsConnectionTypeAvailable(ConnectionType.Wifi);
            bool hasCell = connectionService.IsConnectionTypeAvailable(ConnectionType.Cellular);
            if (hasWifi && hasCell)
            {
                result = ConnectionMode.WiFiCellular;
            }
            else if (hasWifi)
            {
                result = ConnectionMode.WiFi;
            }
            else if (hasCell)
            {
                result = ConnectionMode.Cellular;
            }
            else
            {
                result = ConnectionMode.Online;
            }
        }
        return result;
    }

    private void ConnectionModeChanged(object? sender, ConnectionChangedEventArgs args)
    {
        // The mode is recomputed from the service that raised the event instead of being read from
        // the event args.
        ConnectionMode current = GetCurrentConnectionMode((IConnectionService)sender!);

        if (currentConnectionMode == current)
        {
            // no change, ignore
            return;
        }

        // Goes through the typed metadata overload, so the new mode reaches both analytics and
        // error reporting.
        SetMetadataForSession(EventPropertyName.Connection, NameAttribute.ReadName(current, current.ToString().ToLower()));

        Logger.Info("Connection Mode Changed: " + NameAttribute.ReadName(current, current.ToString().ToLower()));


        // Stored last, so the next event is compared against the mode just reported.
        currentConnectionMode = current;
    }

    private static string GetApiControlPlaneForSfLogs()
    {
        return SFEnvironment.Environments.First(e => e.Type == SFEnvironmentType.Production).ApiControlPlane;
    }

    protected virtual void Dispose(bool disposing)
    {
        // disposedValue turns repeat calls into no-ops; the error reporting service is disposed
        // only on the explicit Dispose path.
        if (!disposedValue)
        {
            if (disposing)
            {
                ErrorReportingService.Dispose();
            }

            disposedValue = true;
        }
    }

    // This code added to correctly implement the disposable pattern.
    public void Dispose()
    {
        // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
