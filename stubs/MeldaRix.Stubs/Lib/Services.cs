// Stand-in for the product's shared client services (MeldaRix.Client.Services), which are not in this repo.
using System;
using System.Collections.Generic;
using System.Linq;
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
        MeldaRix.Client.ApiWrapper.ISfWindowsMeldaRixClient MeldaRixClient { get; }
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
        object this[string key] { get; set; }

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

        void UpdateAccountStorageEnforcementStatus(bool isAccountStorageLimitExceeded);

        void UpdateAccountStorageEnforcementStatus(MeldaRix.Api.Client.Models.User user);
    }

    /// <summary>
    /// Keeps the shared view models by key, so that one item has one view model.
    /// </summary>
    public interface IViewModelService
    {
        MeldaRix.Client.ViewModels.AboutViewModel About { get; }

        MeldaRix.Client.ViewModels.AddToFolderViewModel AddToFolder { get; }

        MeldaRix.Client.ViewModels.SettingsViewModel Settings { get; }

        MeldaRix.Client.ViewModels.UserAuthenticationViewModel UserAuthentication { get; }

        void Unregister<T>(string key);

        void Unregister(object viewModel);

        MeldaRix.Client.ViewModels.AccessControlViewModel GetAccessControlViewModel(string id);
    }

    /// <summary>
    /// Takes the view models from the service locator: the screens as one shared instance each,
    /// the keyed ones as one instance per key, so one item has one view model.
    /// </summary>
    public class ViewModelService : IViewModelService
    {
        private readonly CommonServiceLocator.IServiceLocator serviceLocator;
        private readonly Dictionary<Tuple<Type, string>, object> keyed = new Dictionary<Tuple<Type, string>, object>();
        private readonly object gate = new object();

        public ViewModelService(CommonServiceLocator.IServiceLocator serviceLocator)
        {
            this.serviceLocator = serviceLocator ?? throw new ArgumentNullException(nameof(serviceLocator));
        }

        public MeldaRix.Client.ViewModels.AboutViewModel About => serviceLocator.GetInstance<MeldaRix.Client.ViewModels.AboutViewModel>();

        public MeldaRix.Client.ViewModels.AddToFolderViewModel AddToFolder => serviceLocator.GetInstance<MeldaRix.Client.ViewModels.AddToFolderViewModel>();

        public MeldaRix.Client.ViewModels.SettingsViewModel Settings => serviceLocator.GetInstance<MeldaRix.Client.ViewModels.SettingsViewModel>();

        public MeldaRix.Client.ViewModels.UserAuthenticationViewModel UserAuthentication => serviceLocator.GetInstance<MeldaRix.Client.ViewModels.UserAuthenticationViewModel>();

        public MeldaRix.Client.ViewModels.AccessControlViewModel GetAccessControlViewModel(string id)
        {
            return GetKeyed<MeldaRix.Client.ViewModels.AccessControlViewModel>(id);
        }

        public void Unregister<T>(string key)
        {
            lock (gate)
            {
                if (keyed.TryGetValue(Tuple.Create(typeof(T), key), out var viewModel))
                {
                    keyed.Remove(Tuple.Create(typeof(T), key));
                    (viewModel as GalaSoft.MvvmLight.ICleanup)?.Cleanup();
                }
            }
        }

        public void Unregister(object viewModel)
        {
            if (viewModel == null)
            {
                return;
            }

            lock (gate)
            {
                foreach (var entry in keyed.Where(e => ReferenceEquals(e.Value, viewModel)).ToList())
                {
                    keyed.Remove(entry.Key);
                }
            }

            (viewModel as GalaSoft.MvvmLight.ICleanup)?.Cleanup();
        }

        private T GetKeyed<T>(string key)
            where T : class
        {
            lock (gate)
            {
                var id = Tuple.Create(typeof(T), key);
                if (!keyed.TryGetValue(id, out var viewModel))
                {
                    // The key goes to the constructor parameter marked [ServiceKey]; the container gives the rest.
                    var map = serviceLocator.GetType().GetField("_interfaceToClassMap", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)?.GetValue(serviceLocator) as System.Collections.IDictionary;
                    var type = (map != null && map.Contains(typeof(T)) ? map[typeof(T)] as Type : null) ?? typeof(T);
                    var constructor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
                    viewModel = constructor.Invoke(constructor.GetParameters().Select(p => p.GetCustomAttributes(false).Any(a => a.GetType().Name == "ServiceKeyAttribute") ? key : serviceLocator.GetService(p.ParameterType)).ToArray());
                    keyed[id] = viewModel;
                }

                return (T)viewModel;
            }
        }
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
