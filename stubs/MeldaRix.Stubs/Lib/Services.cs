// Stand-in for the product's shared client services (MeldaRix.Client.Services), which are not in this repo.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using MeldaRix.Client.Sync.AppModel;
using Newtonsoft.Json;

namespace MeldaRix.Client.Services
{
    /// <summary>
    /// The services every part of the client reaches through one object.
    /// </summary>
    public interface IAppService
    {
#if MELDARIX_FULL_STUBS
        MeldaRix.Client.Core.Services.Analytics.IAnalyticsService AnalyticsService { get; }
        MeldaRix.Client.Core.Services.Connection.IConnectionService ConnectionService { get; }
        MeldaRix.Api.Client.Logging.ILogger LoggingService { get; }
        MeldaRix.Api.Client.IMeldaRixClient MeldaRixClient { get; }
        MeldaRix.Client.Core.Services.IReportingService ReportingService { get; }
        MeldaRix.Client.Windows.Ui.Services.IUserConnectionService UserConnectionService { get; }
#endif
    }

    /// <summary>
    /// Who is signed in: the API user and the local user record.
    /// </summary>
    public interface IIdentityService
    {
#if MELDARIX_FULL_STUBS
        MeldaRix.Api.Client.Models.User AppUser { get; set; }
#endif
        ILocalUser LocalUser { get; set; }
    }

    /// <summary>
    /// Key/value settings of the client, with a few named ones.
    /// </summary>
    public interface ISettingsProvider
    {
        bool? BetaFeaturesEnabledByAdmin { get; set; }

        bool? BetaFeaturesEnabledByUser { get; set; }

        bool OfflineBetaBannerDismissed { get; set; }

        string LocalStorageRootDirectoryPath { get; }

        string RoamingStorageRootDirectoryPath { get; }

        void Add(string key, object value);

        bool Remove(string key);

        bool ContainsKey(string key);

        bool TryGetValue<T>(string key, out T value);

        void Save();
    }

    /// <summary>
    /// Settings kept in memory and written as JSON to a file under the roaming root on Save.
    /// </summary>
    public class SettingsProvider : ISettingsProvider
    {
        private const string FileName = "settings.json";
        private readonly Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.Ordinal);
        private readonly object gate = new object();

        public SettingsProvider(string localStorageRootDirectoryPath, string roamingStorageRootDirectoryPath)
        {
            LocalStorageRootDirectoryPath = localStorageRootDirectoryPath;
            RoamingStorageRootDirectoryPath = roamingStorageRootDirectoryPath;
            Load();
        }

        public string LocalStorageRootDirectoryPath { get; }

        public string RoamingStorageRootDirectoryPath { get; }

        public bool? BetaFeaturesEnabledByAdmin
        {
            get => TryGetValue(nameof(BetaFeaturesEnabledByAdmin), out bool value) ? value : (bool?)null;
            set => Set(nameof(BetaFeaturesEnabledByAdmin), value);
        }

        public bool? BetaFeaturesEnabledByUser
        {
            get => TryGetValue(nameof(BetaFeaturesEnabledByUser), out bool value) ? value : (bool?)null;
            set => Set(nameof(BetaFeaturesEnabledByUser), value);
        }

        public bool OfflineBetaBannerDismissed
        {
            get => TryGetValue(nameof(OfflineBetaBannerDismissed), out bool value) && value;
            set => Set(nameof(OfflineBetaBannerDismissed), value);
        }

        private string FilePath => string.IsNullOrEmpty(RoamingStorageRootDirectoryPath) ? null : Path.Combine(RoamingStorageRootDirectoryPath, FileName);

        public void Add(string key, object value) => Set(key, value);

        public bool Remove(string key)
        {
            lock (gate)
            {
                return values.Remove(key);
            }
        }

        public bool ContainsKey(string key)
        {
            lock (gate)
            {
                return values.ContainsKey(key);
            }
        }

        public bool TryGetValue<T>(string key, out T value)
        {
            lock (gate)
            {
                if (values.TryGetValue(key, out var raw) && raw != null)
                {
                    if (raw is T typed)
                    {
                        value = typed;
                        return true;
                    }

                    try
                    {
                        var target = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
                        value = (T)(target.IsEnum ? Enum.Parse(target, raw.ToString()) : Convert.ChangeType(raw, target));
                        return true;
                    }
                    catch (Exception ex) when (ex is InvalidCastException || ex is FormatException || ex is ArgumentException || ex is OverflowException)
                    {
                    }
                }
            }

            value = default;
            return false;
        }

        public void Save()
        {
            var path = FilePath;
            if (path == null)
            {
                return;
            }

            string json;
            lock (gate)
            {
                json = JsonConvert.SerializeObject(values, Formatting.Indented);
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, json);
        }

        private void Set(string key, object value)
        {
            lock (gate)
            {
                if (value == null)
                {
                    values.Remove(key);
                }
                else
                {
                    values[key] = value;
                }
            }
        }

        private void Load()
        {
            var path = FilePath;
            if (path == null || !File.Exists(path))
            {
                return;
            }

            var loaded = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(path));
            if (loaded != null)
            {
                foreach (var pair in loaded)
                {
                    values[pair.Key] = pair.Value;
                }
            }
        }
    }

    /// <summary>
    /// The account's storage enforcement state (over-quota warnings).
    /// </summary>
    public interface IAccountStorageEnforcementService
    {
        event EventHandler StatusChanged;

        bool IsAccountStorageEnforcement { get; }

        Task GetAccountStorageEnforcementFromAPI();

        void ShowWarningMessageDialog();

#if MELDARIX_FULL_STUBS
        void SetMeldaRixClient(MeldaRix.Client.ApiWrapper.ISfWindowsMeldaRixClient client);

        void UpdateAccountStorageEnforcementStatus(MeldaRix.Api.Client.Models.User user);
#endif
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
}
