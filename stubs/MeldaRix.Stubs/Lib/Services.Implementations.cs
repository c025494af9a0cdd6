// Stand-in for the product's shared client services (MeldaRix.Client.Services): the app service and the signed-in user, which are not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Client.Sync.Services;

namespace MeldaRix.Client.Services
{
    /// <summary>
    /// The app's services in one object, as the container registered them.
    /// </summary>
    public class AppService : IAppService
    {
        public AppService(
            MeldaRix.Client.Core.Services.Analytics.IAnalyticsService analyticsService,
            MeldaRix.Client.Core.Services.Connection.IConnectionService connectionService,
            MeldaRix.Api.Client.Logging.ILogger loggingService,
            MeldaRix.Client.ApiWrapper.ISfWindowsMeldaRixClient meldaRixClient,
            MeldaRix.Client.Core.Services.IReportingService reportingService,
            MeldaRix.Client.Core.Services.Connection.IUserConnectionService userConnectionService)
        {
            AnalyticsService = analyticsService ?? throw new ArgumentNullException(nameof(analyticsService));
            ConnectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
            LoggingService = loggingService ?? throw new ArgumentNullException(nameof(loggingService));
            MeldaRixClient = meldaRixClient ?? throw new ArgumentNullException(nameof(meldaRixClient));
            ReportingService = reportingService ?? throw new ArgumentNullException(nameof(reportingService));
            UserConnectionService = userConnectionService ?? throw new ArgumentNullException(nameof(userConnectionService));
        }

        public MeldaRix.Client.Core.Services.Analytics.IAnalyticsService AnalyticsService { get; }

        public MeldaRix.Client.Core.Services.Connection.IConnectionService ConnectionService { get; }

        public MeldaRix.Api.Client.Logging.ILogger LoggingService { get; }

        public MeldaRix.Client.ApiWrapper.ISfWindowsMeldaRixClient MeldaRixClient { get; }

        public MeldaRix.Client.Core.Services.IReportingService ReportingService { get; }

        public MeldaRix.Client.Core.Services.Connection.IUserConnectionService UserConnectionService { get; }
    }

    /// <summary>
    /// The signed-in user: the local user record, saved through the local user service whenever
    /// it is set, and the API user, read from the API client when only the local record is known.
    /// Setting the API user copies its profile onto the local record of the same user.
    /// </summary>
    public class IdentityService : IIdentityService
    {
        private const string LogTag = "[IdentityService]";

        private readonly Lazy<MeldaRix.Api.Client.IMeldaRixClient> meldaRixClientLazy;
        private readonly ILocalUserService localUserService;
        private readonly MeldaRix.Api.Client.Logging.ILogger logger;
        private readonly object gate = new object();
        private MeldaRix.Api.Client.Models.User appUser;
        private ILocalUser localUser;

        /// <summary>
        /// The API client is taken lazily: it needs the token refresher, which needs this service.
        /// </summary>
        public IdentityService(Lazy<MeldaRix.Api.Client.IMeldaRixClient> meldaRixClientLazy, ILocalUserService localUserService, MeldaRix.Api.Client.Logging.ILogger logger)
        {
            this.meldaRixClientLazy = meldaRixClientLazy ?? throw new ArgumentNullException(nameof(meldaRixClientLazy));
            this.localUserService = localUserService ?? throw new ArgumentNullException(nameof(localUserService));
            this.logger = logger ?? throw new ArgumentNullException(nameof(logger));
        }

        public MeldaRix.Api.Client.Models.User AppUser
        {
            get
            {
                ILocalUser signedIn;
                lock (gate)
                {
                    if (appUser != null || localUser == null)
                    {
                        return appUser;
                    }

                    signedIn = localUser;
                }

                var user = ReadUser(signedIn.Id);
                lock (gate)
                {
                    // Kept only while the same user is still signed in.
                    if (appUser == null && ReferenceEquals(localUser, signedIn))
                    {
                        appUser = user;
                    }

                    return appUser;
                }
            }

            set
            {
                ILocalUser record;
                lock (gate)
                {
                    appUser = value;
                    record = localUser;
                }

                if (value != null && record != null && string.Equals(record.Id, value.Id, StringComparison.OrdinalIgnoreCase) && !ReferenceEquals(record, value))
                {
                    CopyProfile(value, record);
                    Save(record);
                }
            }
        }

        public ILocalUser LocalUser
        {
            get
            {
                lock (gate)
                {
                    return localUser;
                }
            }

            set
            {
                lock (gate)
                {
                    // Another user (or none) signing in makes the API user of the previous one stale.
                    if (value == null || (appUser != null && !string.Equals(appUser.Id, value.Id, StringComparison.OrdinalIgnoreCase)))
                    {
                        appUser = null;
                    }

                    localUser = value;
                }

                if (value != null)
                {
                    Save(value);
                }
            }
        }

        /// <summary>
        /// The API user with the given id, or null when the API does not know it or cannot be reached.
        /// </summary>
        private MeldaRix.Api.Client.Models.User ReadUser(string id)
        {
            try
            {
                // Run off the caller's thread, so a caller on the UI thread cannot block the call's continuations.
                return Task.Run(() => meldaRixClientLazy.Value.Users.Get(id).ExecuteAsync()).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                logger.Warn($"{LogTag} Could not read the signed-in user {id}: {ex.Message}");
                return null;
            }
        }

        private void Save(ILocalUser user)
        {
            try
            {
                localUserService.UpdateUserAsync(user).ContinueWith(
                    t => logger.Error(t.Exception?.GetBaseException(), $"{LogTag} Could not save the local user {user.Id}"),
                    TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Could not save the local user {user.Id}");
            }
        }

        private static void CopyProfile(MeldaRix.Api.Client.Models.User from, ILocalUser to)
        {
            to.Username = from.Username ?? to.Username;
            if (from.url != null)
            {
                to.url = from.url;
            }

            if (from.Account != null)
            {
                to.Account = from.Account;
            }

            if (to is MeldaRix.Api.Client.Models.User target)
            {
                target.Name = from.Name ?? target.Name;
                target.Email = from.Email ?? target.Email;
                target.Domain = from.Domain ?? target.Domain;
                target.FirstName = from.FirstName ?? target.FirstName;
                target.LastName = from.LastName ?? target.LastName;
                target.FullName = from.FullName ?? target.FullName;
                target.FullNameShort = from.FullNameShort ?? target.FullNameShort;
                target.Company = from.Company ?? target.Company;
                target.IsEmployee = from.IsEmployee ?? target.IsEmployee;
                target.IsAdministrator = from.IsAdministrator ?? target.IsAdministrator;
                target.IsConfirmed = from.IsConfirmed ?? target.IsConfirmed;
                target.Roles = from.Roles != null ? new List<MeldaRix.Api.Client.Models.SafeEnum<MeldaRix.Api.Client.Models.UserRole>>(from.Roles) : target.Roles;
            }
        }
    }
}
