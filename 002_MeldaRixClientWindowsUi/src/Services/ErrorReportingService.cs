/*
 * Filters and forwards exceptions to a remote reporter. Each exception is flattened if it is an
 * aggregate and dropped if its type is blacklisted. A non-fatal one is then randomly sampled and
 * passed through a local exception database before it is sent with extra key/value data. The
 * database row count is loaded lazily, guarded by a lock, and halved when it exceeds the
 * configured maximum. Construction installs a wrapping synchronization context and an
 * unobserved-task-exception handler, and both route failures through the service locator's
 * reporting service rather than straight to this instance.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.ErrorReporting;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Cbfs.Exceptions;
using MeldaRix.Client.Windows.Cbfs.Services;
using ErrorReportingOptions = MeldaRix.Client.Core.Services.ErrorReporting.ErrorReportingOptions;

namespace MeldaRix.Client.Windows.Ui.Services;

public class ErrorReportingService : MeldaRix.Client.Core.Services.ErrorReporting.IErrorReportingService, IDisposable
{
    private readonly ErrorReportingOptions options;
    private readonly IRemoteReportingService remoteReporter;
    private readonly Random randomNumberGenerator;
    private readonly object dbLock = new();
    private readonly IExceptionDatabase exceptionDatabase;
    /// <summary>
    /// Set by SetSubDomain and attached as the SubDomain entry in AddExtraLogData; a null or empty
    /// value adds nothing.
    /// </summary>
    private string? subDomain;
    /// <summary>
    /// Cached row count of the exception database, null until the first sampled non-fatal exception
    /// reaches ShouldReportExceptionAsync; changed only under dbLock and adjusted locally after
    /// deletions rather than reread.
    /// </summary>
    public int? NumExceptionsInDb { get; private set; }
    private bool disposedValue;

    public ErrorReportingService(IRemoteReportingService remoteReporter, IExceptionDatabase exceptionDatabase, ErrorReportingOptions options)
    {
        this.remoteReporter = remoteReporter;
        this.options = options;
        // Wraps the current synchronization context, if there is one, so that exceptions thrown in
        // posted callbacks get reported; with no current context nothing is registered.
        AsyncSynchronizationContext.Register();
        // Removing this instance's handler before adding it keeps it attached to the static event
        // at most once.
        TaskScheduler.UnobservedTaskException -= TaskSchedulerOnUnobservedTaskException;
        TaskScheduler.UnobservedTaskException += TaskSchedulerOnUnobservedTaskException;
        randomNumberGenerator = new Random();
        this.exceptionDatabase = exceptionDatabase;
    }

    public void SetMetadata(KeyValuePair<string, string> metadata)
    {
        remoteReporter.SetMetadata(metadata);
    }

    public void SetMetadata(string key, string value)
    {
        remoteReporter.SetMetadata(key, value);
    }

    public void SetUsername(string username)
    {
        remoteReporter.SetUsername(username);
    }

    public void SetSubDomain(string subDomain)
    {
        this.subDomain = subDomain;
    }

    void MeldaRix.Client.Core.Services.ErrorReporting.IErrorReportingService.HandledException(Exception exception, bool isFatal, Dictionary<string, string>? extraLogData)
    {
        // The interface method returns void, so the async work runs fire-and-forget through Forget
        // and the caller never waits for the send.
        HandledException(exception, isFatal, extraLogData).Forget();
    }

    public async Task HandledException(Exception exception, bool isFatal, Dictionary<string, string>? extraLogData = null)
    {
        var aggregateException = exception as AggregateException;
        if (aggregateException is not null)
        {
            // Flattening reduces nested aggregates to one level so each leaf is filtered, sampled
            // and sent on its own; a non-null extraLogData dictionary is shared by all the
            // recursive calls, and since existing keys are not overwritten, the first leaf's
            // DownloadToken or CorrelationId stays for the rest.
            aggregateException = aggregateException.Flatten();
            foreach (var innerException in aggregateException.InnerExceptions)
            {
                await HandledException(innerException, isFatal, extraLogData);
            }
            return;
        }

        // The blacklist applies to fatal exceptions as well.
        if (IsBlacklistedException(exception))
        {
            return;
        }

        // Fatal exceptions skip sampling and the database check, so once past the blacklist they
        // are always sent.
        if (!isFatal)
        {
            // Next(0, 100) yields 0 to 99 and values equal to the percentage are kept: with
            // SamplingPercentage 25, the values 0 through 25 pass (26 in 100), and a percentage of
            // 99 or more keeps everything.
            if (randomNumberGenerator.Next(0, 100) > options.SamplingPercentage)
            {
                return;
            }
            // Only exceptions that survived sampling reach the database, so a sampled-out
            // exception is never recorded there.
            if (!await ShouldReportExceptionAsync(exception))
            {
                return;
            }
        }

        extraLogData ??= new Dictionary<string, string>();
        AddExtraLogData(extraLogData, exception);
        remoteReporter.Send(exception, isFatal, extraLogData);
    }

    private async Task<bool> ShouldReportExceptionAsync(Exception exception)
    {
        // With an uninitialized database every sampled exception is reported and the count is
        // never loaded.
        if (!exceptionDatabase.IsInitialized)
        {
            return true;
        }

        lock (dbLock)
        {
            // The count is loaded once, synchronously inside the lock, so concurrent callers don't
            // both query it.
            if (NumExceptionsInDb is null)
            {
                NumExceptionsInDb = exceptionDatabase.GetCount().Result;
            }
        }

        // A Skipped insert means the database did not record this exception, and it is then not
        // reported.
        if (await exceptionDatabase.Insert(exception) == DatabaseInsertResult.Skipped)
        {
            return false;
        }

        lock (dbLock)
        {
            // Example with MaxExceptionsInDb 100: the insert that brings the count to 101 deletes
            // 101 / 2 = 50 rows, leaving the cached count at 51; the delete is fire-and-forget, so
            // the cached value drops before the database actually shrinks.
            NumExceptionsInDb++;
            if (NumExceptionsInDb > options.MaxExceptionsInDb)
            {
                int numToDelete = NumExceptionsInDb.GetValueOrDefault() / 2;
                exceptionDatabase.DeleteExceptions(numToDelete).Forget();
                NumExceptionsInDb -= numToDelete;
            }
        }

        return true;
    }

    private bool IsBlacklistedException(Exception ex)
    {
        // A null or empty list means nothing is blacklisted.
        if (options.BlackListedExceptions.IsNullOrEmpty())
        {
            return false;
        }

        // Matches exact runtime types only, not subclasses, and looks just one level into
        // InnerException.
        return options.BlackListedExceptions.Contains(ex.GetType()) || (ex.InnerException is not null && options.BlackListedExceptions.Contains(ex.InnerException.GetType()));
    }

    private void TaskSchedulerOnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs unobservedTaskExceptionEventArgs)
    {
        // Reported as non-fatal through the service resolved from the service locator, so it goes
        // through that service's handling rather than straight to this class.
        ServiceLocator.Current.GetInstance<MeldaRix.Client.Core.Services.IReportingService>().HandledException(unobservedTaskExceptionEventArgs.Exception, false);
    }

    private void AddExtraLogData(Dictionary<string, string> extraLogData, Exception exception)
    {
        if (exception is DownloadException downloadException)
        {
            // Keys the caller already supplied are never overwritten, so caller values take
            // precedence over the ones added here.
            if (!string.IsNullOrEmpty(downloadException.DownloadToken) && !extraLogData.ContainsKey("DownloadToken"))
            {
                extraLogData.Add("DownloadToken", downloadException.DownloadToken);
            }
            if (!string.IsNullOrEmpty(downloadException.CorrelationId) && !extraLogData.ContainsKey("CorrelationId"))
            {
                extraLogData.Add("CorrelationId", downloadException.CorrelationId);
            }
        }

        if (!string.IsNullOrEmpty(subDomain) && !extraLogData.ContainsKey("SubDomain"))
        {
            extraLogData.Add("SubDomain", subDomain);
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        // disposedValue turns repeat calls into no-ops; the remote reporter is disposed only on
        // the explicit Dispose path.
        if (!disposedValue)
        {
            if (disposing)
            {
                remoteReporter.Dispose();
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

    /// <summary>
    /// An implementation of SynchronizationContext that helps bugsense collect 
    /// stack traces for exceptions thrown in Async & Await invocations.
    ///  
    /// This SynchronizationContext must be wrapped around another context
    /// so that we don'tdisrupt control of the UI thread! We do this by copying the 
    /// existing context and wrapping its operations to conform to AsyncCtp's 
    /// SynchronizationContext contract.
    /// </summary>
    internal class AsyncSynchronizationContext : SynchronizationContext
    {
        /// <summary>
        /// The context being wrapped; every override delegates to it.
        /// </summary>
        private readonly SynchronizationContext syncContext;

        public AsyncSynchronizationContext(SynchronizationContext syncContext)
        {
            this.syncContext = syncContext;
        }

        /// <summary>
        /// Returns the current wrapper if one is already installed, a new wrapper around the
        /// current context, or null when there is no context; if installing the wrapper throws, the
        /// error is ignored and the wrapper is still returned.
        /// </summary>
        public static AsyncSynchronizationContext? Register()
        {
            var syncContext = Current;
            AsyncSynchronizationContext? localContext = null;
            if (syncContext is not null)
            {
                localContext = syncContext as AsyncSynchronizationContext;
                if (localContext is null)
                {
                    localContext = new AsyncSynchronizationContext(syncContext);
                    try
                    {
                        SetSynchronizationContext(localContext);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return localContext;
        }

        public override SynchronizationContext CreateCopy()
        {
            return new AsyncSynchronizationContext(syncContext.CreateCopy());
        }

        public override void OperationCompleted()
        {
            syncContext.OperationCompleted();
        }

        public override void OperationStarted()
        {
            syncContext.OperationStarted();
        }

        public override void Post(SendOrPostCallback d, object state)
        {
            syncContext.Post(WrapCallback(d), state);
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            // Send is passed through unwrapped, so exceptions from synchronous sends reach the
            // caller instead of being reported here.
            syncContext.Send(d, state);
        }

        private static SendOrPostCallback WrapCallback(SendOrPostCallback sendOrPostCallback)
        {
            return (state) =>
            {
                // The exception is caught and reported as non-fatal instead of rethrown, so the
                // wrapped context's thread keeps running after a failing callback.
                Exception? capturedException = null;
                try
                {
                    sendOrPostCallback(state);
                }
                catch (Exception ex)
                {
                    capturedException = ex;
                }
                if (capturedException is not null)
                {
                    ServiceLocator.Current.GetInstance<MeldaRix.Client.Core.Services.IReportingService>().HandledException(capturedException, false);
                }
            };
        }
    }
}
