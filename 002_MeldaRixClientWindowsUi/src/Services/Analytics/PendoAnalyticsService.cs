/*
 * Builds analytics TrackEvents into outgoing messages and sends them through an IPendoClient. The
 * constructor captures the user agent, the sampling flag and the app version. NewSession then
 * records per-session properties along with the account and visitor ids. Each call to
 * SendTrackEvent checks ids and sampling, stamps metadata, merges system and session properties
 * into the event, and hands it to the client. NewSession should run before sending, or events go
 * out under the anonymous ids.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Pendo;
using MeldaRix.Client.Services.Analytics;
using MeldaRix.Client.Sync;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Windows.Ui.Auth;
using MeldaRix.Pendo.Client.Models;

namespace MeldaRix.Client.Windows.Ui.Services.Analytics
{
    public class PendoAnalyticsService : IAnalyticsService
    {
        private static readonly string LogTag = nameof(PendoAnalyticsService);

        public const string TrackEventSecretKey = "YOUR_PENDO_TRACK_EVENT_SECRET_KEY";
        /// <summary>
        /// Used as the fallback account and visitor id. Because it is non-empty, events sent before
        /// NewSession pass the id check.
        /// </summary>
        private const string Anonymous = "anon";

        private readonly IPendoClient pendoClient;
        private readonly ILogger logger;
        private readonly BrowserContext browserContext;

        /// <summary>
        /// Replaced wholesale by each NewSession and merged into every event after the system
        /// properties.
        /// </summary>
        private readonly Dictionary<EventPropertyName, string> sessionProperties = new Dictionary<EventPropertyName, string>();
        /// <summary>
        /// Survives across sessions. Entries are upserted, so the latest value for a name wins.
        /// </summary>
        private readonly Dictionary<EventPropertyName, string> systemProperties = new Dictionary<EventPropertyName, string>();

        /// <summary>
        /// The flag is resolved once here, but CheckSampledOut calls Execute on every send, so the
        /// rate it returns is read again for each event.
        /// </summary>
        private readonly FeatureFlag<int> sampleRateFeatureFlag;

        private string accountId = Anonymous;
        private string userId = Anonymous;

        public PendoAnalyticsService(IPendoClient pendoClient, ILogger logger, IReadOnlyFlagRegistry<string> flagRegistry, IAnalyticsEvents analyticsEvents, IMeldaRixClientConfigurationFactory meldaRixClientConfiguration)
        {
            this.pendoClient = pendoClient;
            this.logger = logger;

            Events = analyticsEvents;

            // The flag is looked up by this string key, and the same flag object is used for the
            // lifetime of the service.
            this.sampleRateFeatureFlag = flagRegistry.Get<FeatureFlag<int>>("pendo-sampling-percentage");
            string useragent = meldaRixClientConfiguration.GetConfiguration().UserAgent;
            this.browserContext = new BrowserContext()
            {
                UserAgent = useragent
            };

            // Reads the version of the assembly containing this class, and the entry is added to
            // every event as a system property.
            SetPendoEventSystemProperty(EventPropertyName.AppVersion, Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }

        public IAnalyticsEvents Events { get; }

        public virtual void NewSession(ILocalUser localUser, ConnectionMode connectionMode)
        {
            // On either early return, the previous session's properties and ids stay in place.
            if (localUser == null)
            {
                this.logger.Error($"{LogTag} localUser is null");
                return;
            }

            if (localUser.Account == null)
            {
                this.logger.Error($"{LogTag} account is null");
                return;
            }

            // Clearing first is required because Dictionary.Add throws on a duplicate key, so a
            // second NewSession would otherwise fail on AppCP.
            this.sessionProperties.Clear();

            // session properties should not change during a user's session
            this.sessionProperties.Add(EventPropertyName.AppCP, localUser.AppControlPlane);
            this.sessionProperties.Add(EventPropertyName.ApiCP, localUser.ApiControlPlane);
            this.sessionProperties.Add(EventPropertyName.Subdomain, localUser.Subdomain);
            this.sessionProperties.Add(EventPropertyName.Connection, NameAttribute.ReadName(connectionMode, connectionMode.ToString()));

            Account account = localUser.Account;

            this.sessionProperties.Add(EventPropertyName.PlanTrack, account.PlanTrack);

            if (account.IsFreeTrial.HasValue)
            {
                // If IsFreeTrial is true the value is "trial", and if false it is "paid". When
                // IsFreeTrial is null, no PlanType entry is added at all.
                this.sessionProperties.Add(EventPropertyName.PlanType, (account.IsFreeTrial.GetValueOrDefault() ? "trial" : "paid"));
            }

            // set send event fields
            this.accountId = account.Id ?? Anonymous;
            this.userId = localUser.Id ?? Anonymous;
        }

        public virtual void SetPendoEventSystemProperty(EventPropertyName eventPropertyName, string value)
        {
            if (systemProperties.ContainsKey(eventPropertyName))
            {
                systemProperties[eventPropertyName] = value;
            }
            else
            {
                // The ContainsKey check above means this TryAdd always succeeds.
                systemProperties.TryAdd(eventPropertyName, value);
            }
        }

        public virtual void SendTrackEvent(TrackEvent @event)
        {
            try
            {
                // The check can fail after a session, for example when account.Id is an empty
                // string: the ?? fallback does not apply to an empty string, so accountId becomes
                // empty and every event is skipped.
                if (this.accountId.IsNullOrEmpty() || this.userId.IsNullOrEmpty())
                {
                    logger.Error($"{LogTag} account or user id is null or empty. Not sending event");
                    return;
                }

                if (CheckSampledOut())
                {
                    logger.Debug($"{LogTag} Not sending event due to sampling.");
                    return;
                }

                // The null check comes after the id and sampling checks, so a null event goes
                // unreported when it is sampled out.
                if (@event == null)
                {
                    throw new ArgumentNullException(nameof(@event));
                }

                SetEventMetadata(@event);

                foreach (KeyValuePair<EventPropertyName, string> systemProperty in this.systemProperties)
                {
                    // TryAdd keeps keys already on the event, so caller-set values win. Because
                    // system properties go in first, a system property also wins over a session
                    // property with the same name.
                    @event.Properties?.TryAdd(systemProperty.Key.ToString(), systemProperty.Value);
                }

                foreach (KeyValuePair<EventPropertyName, string> sessionProperty in this.sessionProperties)
                {
                    @event.Properties?.TryAdd(sessionProperty.Key.ToString(), sessionProperty.Value);
                }

                // The method waits on nothing, so the debug line records a hand-off, not a
                // confirmed delivery.
                this.pendoClient.SendEvent(@event).Forget();
                logger.Debug($"{LogTag} sent {@event.Type} event {@event.Name}");
            }
            catch (ArgumentNullException ex)
            {
                logger.Error(ex, $"{LogTag} Attempted to send null event");
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Sending event failed");
            }
        }

        /// <summary>
        /// Overwrites any ids, timestamp or context the caller set. Every event shares the one
        /// browserContext instance.
        /// </summary>
        private void SetEventMetadata(TrackEvent @event)
        {
            @event.AccountId = this.accountId;
            @event.VisitorId = this.userId;
            @event.Timestamp = DateTimeOffset.UtcNow;
            @event.Context = browserContext;
        }

        private bool CheckSampledOut()
        {
            int sampleRate = sampleRateFeatureFlag.Execute();

            // Unlikely that this will get used, but a mechanism to filter out all events.
            if (sampleRate <= 0)
            {
                return true;
            }

            // A rate of 100 or more skips this branch and sends everything.
            if (userId != null && sampleRate < 100)
            {
                // With a sampleRate of 25 and an absolute hash of 1234, the value is 1234 % 100 =
                // 34. Since 34 is not below 25, the event is dropped. The same userId string
                // hashes the same for the life of the process, so a user is consistently in or out
                // of the sample.
                bool withinSampleRate = Math.Abs(userId.GetHashCode()) % 100 < sampleRate;
                return !withinSampleRate;
            }

            return false;
        }
    }
}
