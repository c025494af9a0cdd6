// Stand-in for the product's shared client services (MeldaRix.Client.Services), which are not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Client.Sync.AppModel;

namespace MeldaRix.Client.Services
{
    /// <summary>
    /// The services every part of the client reaches through one object.
    /// </summary>
    public interface IAppService
    {
        MeldaRix.Client.Core.Services.Analytics.IAnalyticsService AnalyticsService { get; }
        MeldaRix.Client.Core.Services.Connection.IConnectionService ConnectionService { get; }
        MeldaRix.Api.Client.Logging.ILogger LoggingService { get; }
        MeldaRix.Api.Client.IMeldaRixClient MeldaRixClient { get; }
        MeldaRix.Client.Core.Services.IReportingService ReportingService { get; }
        MeldaRix.Client.Core.Services.Connection.IUserConnectionService UserConnectionService { get; }
    }

    /// <summary>
    /// Who is signed in: the API user and the local user record.
    /// </summary>
    public interface IIdentityService
    {
        MeldaRix.Api.Client.Models.User AppUser { get; set; }
        ILocalUser LocalUser { get; set; }
    }

    /// <summary>
    /// Key/value settings of the client, with a few named ones.
    /// </summary>
    public interface ISettingsProvider
    {
        bool BetaFeaturesEnabledByAdmin { get; set; }

        bool BetaFeaturesEnabledByUser { get; set; }

        bool OfflineBetaBannerDismissed { get; set; }

        string LocalStorageRootDirectoryPath { get; }

        string RoamingStorageRootDirectoryPath { get; }

        void Add<T>(string key, T value);

        bool Remove(string key);

        bool TryGetValue<T>(string key, out T value);

        void Save();
    }

    /// <summary>
    /// The account's storage enforcement state (over-quota warnings).
    /// </summary>
    public interface IAccountStorageEnforcementService
    {
        event EventHandler StatusChanged;

        bool IsAccountStorageEnforcement { get; }

        Task<bool> GetAccountStorageEnforcementFromAPI();

        void ShowWarningMessageDialog();

        void SetMeldaRixClient(MeldaRix.Client.ApiWrapper.ISfWindowsMeldaRixClient client);

        void UpdateAccountStorageEnforcementStatus(MeldaRix.Api.Client.Models.User user);
    }

    /// <summary>
    /// Keeps the shared view models by key, so that one item has one view model.
    /// </summary>
    public interface IViewModelService
    {
        void Unregister<T>(string key);

        void Unregister(object viewModel);

        MeldaRix.Client.ViewModels.AccessControlViewModel GetAccessControlViewModel(string id);
    }

    /// <summary>
    /// A one-shot mark that the next logout keeps the user's settings.
    /// </summary>
    public interface IPopupLogoutMarker
    {
        void MarkPreserveSettings();

        bool ConsumePreserveSettings();
    }
}
