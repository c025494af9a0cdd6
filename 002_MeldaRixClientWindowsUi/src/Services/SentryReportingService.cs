/*
 * Reports exceptions to Sentry. Each event carries the app version, a UTC timestamp, the stored
 * metadata and the username if one is set. When the connection service reports no connection, the
 * event goes to an offline store instead. Stored events are sent when the connection comes back,
 * or just before the next report while connected. The constructor starts the SDK and subscribes to
 * connection changes, and Dispose undoes both.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Configuration;
using MeldaRix.Client.Windows.Ui.Services.Reporting;
using Sentry;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class SentryReportingService : IRemoteReportingService, IDisposable
    {
        /// <summary>
        /// Version tag used when the entry assembly, its name or its version cannot be read, so the
        /// Version tag is never null.
        /// </summary>
        private const string FakeAssemblyVersion = "999.999.999.999";

        private readonly string appVersion;

        private readonly IOfflineErrorLogStore<SentryEvent> offlineErrorLogStore;

        private readonly IHub sentryHub;
        private readonly IDisposable sentrySdk;
        private readonly IConnectionService connectionService;
        private readonly SentryErrorReportingOptions sentryOptions;

        private readonly ConcurrentDictionary<string, object> metadata = new ConcurrentDictionary<string, object>();
        private string username;
        private bool disposedValue;

        public SentryReportingService(
            IConnectionService connectionService,
            IHub sentryHub,
            IOfflineErrorLogStore<SentryEvent> logStore,
            SentryErrorReportingOptions sentryOptions)
        {
            this.connectionService = connectionService;
            appVersion = Assembly.GetEntryAssembly()?.GetName()?.Version?.ToString() ?? FakeAssemblyVersion;

            this.offlineErrorLogStore = logStore;

            this.sentryHub = sentryHub;
            this.sentryOptions = sentryOptions;

            // These options cover only the DSN, the system proxy and stack traces; SendEvent sets
            // the environment and user id on the hub scope for each event.
            var sentryOptionsForDsn = new SentryOptions
            {
                Dsn = sentryOptions.SentryDataSourceName,
                HttpProxy = WebRequest.GetSystemWebProxy(),
                AttachStacktrace = true
            };

            // The returned handle is kept so that Dispose can shut the SDK down.
            this.sentrySdk = SentrySdk.Init(sentryOptionsForDsn);

            this.connectionService.ConnectionChanged += this.ConnectionService_ConnectionChanged;
        }

        public void Send(Exception exception, bool isFatal, Dictionary<string, string> extraLogData = null)
        {
            // Queued events are sent before the new one, so the Sentry timeline stays in order.
            SendQueuedMessages(); // Send queued messages first if a connection is available so that the event date time is accurate

            var initialTags = this.SetInitialTags();

            // Works on a copy, so extraLogData entries apply to this event only. They also
            // override stored keys: with stored SubDomain=a and extra SubDomain=b, the event gets
            // SubDomain=b and the stored value stays a.
            var metadataDict = this.metadata.ToDictionary(x => x.Key, x => x.Value);
            if (extraLogData != null)
            {
                foreach (var extraLog in extraLogData)
                {
                    metadataDict[extraLog.Key] = extraLog.Value;
                }
            }

            var sentryEvent = new SentryEvent(exception)
            {
                Level = isFatal ? SentryLevel.Fatal : SentryLevel.Error
            };
            // Metadata goes on the event as extras, not tags; only Version, TimeStamp and username
            // become tags.
            this.SetEventTags(sentryEvent, metadataDict);
            sentryEvent.SetTags(initialTags);

            // The TimeStamp tag records when Send was called, so a queued event keeps that time
            // when it is sent later.
            if (this.connectionService.IsConnected())
            {
                this.SendEvent(sentryEvent);
            }
            else
            {
                this.offlineErrorLogStore.Queue(sentryEvent);
            }
        }

        public void SetMetadata(KeyValuePair<string, string> metadata)
        {
            // TryAdd keeps the first value for a key, so a later call with the same key is ignored
            // rather than overwriting it.
            this.metadata.TryAdd(metadata.Key, metadata.Value);
        }

        public void SetMetadata(string key, string value)
        {
            this.metadata.TryAdd(key, value);
        }

        public void SetUsername(string username)
        {
            this.username = username;
        }

        private void ConnectionService_ConnectionChanged(object sender, ConnectionChangedEventArgs e)
        {
            if (e.IsConnected)
            {
                this.SendQueuedMessages();
            }
        }

        /// <summary>
        /// Does nothing while disconnected; both Send and the reconnect handler call it.
        /// </summary>
        private void SendQueuedMessages()
        {
            if (this.connectionService.IsConnected())
            {
                var queueMessages = this.offlineErrorLogStore.GetOfflineMessages();
                foreach (var eventMessage in queueMessages)
                {
                    this.SendEvent(eventMessage);
                }
            }
        }

        private void SendEvent(SentryEvent sentryEvent)
        {
            // The scope is set again before every capture, so the current options values are used
            // for each event.
            this.sentryHub.ConfigureScope(scope =>
            {
                scope.Environment = this.sentryOptions.Environment;
                scope.User = new SentryUser
                {
                    Id = this.sentryOptions.SentryUserId
                };
            });

            this.sentryHub.CaptureEvent(sentryEvent);
        }

        private Dictionary<string, string> SetInitialTags()
        {
            var tags = new Dictionary<string, string>
            {
                { "Version", this.appVersion },
                { "TimeStamp", DateTime.UtcNow.ToString() }
            };

            return tags;
        }

        private void SetEventTags(SentryEvent sentryEvent, Dictionary<string, object> metadataDict)
        {
            foreach (var item in metadataDict)
            {
                sentryEvent.SetExtra(item.Key, item.Value);
            }

            // The tag is added only after SetUsername has been given a non-null value.
            if (this.username != null)
            {
                sentryEvent.SetTag("username", this.username);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The disposedValue flag makes repeat calls do nothing, so the SDK is disposed and the
            // handler removed only once.
            if (!this.disposedValue)
            {
                if (disposing)
                {
                    this.sentrySdk.Dispose();
                    this.connectionService.ConnectionChanged -= this.ConnectionService_ConnectionChanged;
                }

                this.disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
