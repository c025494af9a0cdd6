using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using Obrotro.ContentCollaboration.Libraries.FluentFlags.MetricEmitter;
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.DesktopNativeBff;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Threading.Tasks;
using System;

namespace MeldaRix.Client.Windows.Ui.FeatureFlags;

/// <summary>
/// This will NOT be used directly by consumers of the BFF Feature Flag service.
/// Instead, we'll a Hybrid provider, which will take local config as a first priority,
/// and if a FF is not defined in the LocalConfig, we would get FF value from this class.
/// 
/// Citrix.ContentCollaboration.Libraries.FluentFlags.FeatureConfigurationProvider
/// </summary>
public class BffProvider : FeatureConfigurationProvider
{
    /// <summary>
    /// Backend provider that memoises each flag in a shared MemoryCache for one hour.
    /// </summary>
    private readonly ILogger loggingService;
    private readonly IDesktopNativeBffClient bffClient;
    private readonly MemoryCache featureFlagCache;
    private const string LogTag = "[BffProvider]";
    /// <summary>
    /// Flags in this set are meant to be read without an access token.
    /// </summary>
    private readonly HashSet<string> featureFlagsNotNeedAuthNames = new HashSet<string>
    {
        "sfwin_use_webview2", // Shared between Mac and PC
        "sfwin_use_oidc", // Required for login
    };
    private readonly HashSet<string> oldFeatureFlagsNames = new HashSet<string>
    {
        "cloud-native-standard-upload-threshold",
        "ens-subscription-filesystem",
        "ens-subscription-user-navigation",
        "cloud-native-multi-part-upload",
        "allow-non-atomic-moves",
        "enable-COMServer",
        "save-desktop-icon-positions",
        "pendo-sampling-percentage",
        "use-toast-notifications",
        "prevent-upload-self-conflict",
        "modify-browser-user-agent" // This is needed for account flags before login
    };
    /// <summary>
    /// Constructor uses dependency injection
    /// </summary>
    /// <param name="loggingService"></param>
    /// <param name="bffClient"></param>
    /// <param name="environmentHelper"></param>
    /// <param name="memoryCache"></param>
    public BffProvider(
        ILogger loggingService, 
        IDesktopNativeBffClient bffClient,
        IEnvironmentHelper environmentHelper,
        [WithKey("bffFeatureFlagMemoryCache")]
        MemoryCache memoryCache)
    {
        this.loggingService = loggingService;
        this.bffClient = bffClient;

        // Sets the process-wide environment as a side effect of construction.
        SFEnvironment.CurrentEnvironment = SFEnvironment.GetEnvironmentByName(environmentHelper.GetEnvironment());
        this.featureFlagCache = memoryCache;
    }

    /// <summary>
    /// Gets a variant from BFF
    /// </summary>
    /// <param name="featureName"></param>
    /// <param name="context"></param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    public override string GetVariant(string featureName, UserContext context, string defaultValue = null)
    {
        return GetFromBff(featureName, async () =>
        {
            return await GetVariantFF(featureName, defaultValue).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Gets a bool from BFF
    /// </summary>
    /// <param name="featureName"></param>
    /// <param name="context"></param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    public override bool IsEnabled(string featureName, UserContext context, bool defaultValue = false)
    {
        return GetFromBff(featureName, async () =>
        {
            return await GetBoolFF(featureName, defaultValue).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Gets an int from BFF
    /// </summary>
    /// <param name="featureName"></param>
    /// <param name="defaultValue"></param>
    /// <param name="context"></param>
    /// <returns></returns>
    public override int GetInt(string featureName, int defaultValue, UserContext context)
    {
        return GetFromBff(featureName, async () =>
        {
            return await GetNumberFF(featureName, defaultValue).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Gets a float from BFF
    /// </summary>
    /// <param name="featureName"></param>
    /// <param name="defaultValue"></param>
    /// <param name="context"></param>
    /// <returns></returns>
    public override float GetFloat(string featureName, float defaultValue, UserContext context)
    {
        return GetFromBff(featureName, async () =>
        {
            return await GetFloatFF(featureName, defaultValue).ConfigureAwait(false);
        });
    }

    /// <summary>
    /// Gets a bool feature flag
    /// </summary>
    /// <param name="ffName"></param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    private async Task<bool> GetBoolFF(string ffName, bool defaultValue)
    {
        return await GetFFValue(ffName, "bool", defaultValue).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets a numeric feature flag
    /// </summary>
    /// <param name="ffName"></param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    private async Task<int> GetNumberFF(string ffName, int defaultValue)
    {
        return await GetFFValue(ffName, "number", defaultValue).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets a float feature flag
    /// </summary>
    /// <param name="ffName"></param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    private async Task<float> GetFloatFF(string ffName, float defaultValue)
    {
        return await GetFFValue(ffName, "float", defaultValue).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets a string feature flag
    /// </summary>
    /// <param name="ffName"></param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    private async Task<string> GetVariantFF(string ffName, string defaultValue)
    {
        return await GetFFValue(ffName, "string", defaultValue).ConfigureAwait(false);
    }

    /// <summary>
    /// Gets a feature flag
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="ffName"></param>
    /// <param name="endpoint"></param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    private async Task<T> GetFFValue<T>(string ffName, string endpoint, T defaultValue)
    {
        // Always returns the caller's default; no backend request is made here.
        return await Task.FromResult(defaultValue);
    }

    /// <summary>
    /// Checks if it should not refresh access token or set access token when a feature flag is being called.
    /// </summary>
    /// <param name="ffName"></param>
    /// <returns></returns>
    private bool FeatureFlagsNotNeedAuth(string ffName)
    {
        return this.featureFlagsNotNeedAuthNames.Contains(ffName);
    }

    /// <summary>
    /// Checks if the feature flag is one of the old feature flags.
    /// </summary>
    /// <param name="ffName"></param>
    /// <returns></returns>
    private bool OldFeatureFlags(string ffName)
    {
        return this.oldFeatureFlagsNames.Contains(ffName);
    }

    /// <summary>This method tries to retrieve a cached value of a specified type for a given key.</summary>
    /// <param name="featureName">The name of the feature flag in memory cache to retrieve.</param>
    /// <param name="result">When this method returns, contains the cached value of that type if it exists in the cache; otherwise, the default value for the type of the specified value.</param>
    /// <typeparam name="T">The type of the cached value.</typeparam>
    /// <returns>A boolean value indicating whether the specified value was successfully retrieved from the cache with the correct type.</returns>
    private bool GetFeatureFlagFromCache<T>(string featureName, out T result)
    {
        var wasCached = false;
        result = default;

        // Contains followed by Get can race with expiry; a null result then reads as not cached.
        if (this.featureFlagCache.Contains(featureName))
        {
            var objectInCache = this.featureFlagCache.Get(featureName);

            if (objectInCache == null)
            {
                result = default;
            }
            else if (objectInCache is T typedValue)
            {
                result = typedValue;
                wasCached = true;
            }
            else
            {
                try
                {
                    // Converts a value cached under another type, e.g. an int cached by GetInt and
                    // later read by GetFloat; other conversion errors such as FormatException are
                    // not caught.
                    result = (T)Convert.ChangeType(objectInCache, typeof(T));
                    wasCached = true;
                }
                catch (InvalidCastException)
                {
                    result = default;
                }
            }
        }

        return wasCached;
    }

    /// <summary>This method gets a value of type T for a given key from the feature flag memory cache if it's cached. Otherwise it
    /// calculates the value and caches it for 1 hour.</summary>
    /// <param name="featureName">The name of the feature flag in memory cache to retrieve.</param>
    /// <param name="function">The function to use to calculate the value</param>
    /// <typeparam name="T">The type of the cached value.</typeparam>
    /// <returns>A value of the specified type.</returns>
    private T GetFromBff<T>(string featureName, Func<Task<T>> function)
    {
        if (this.GetFeatureFlagFromCache(featureName, out T cachedResult))
        {
            return cachedResult;
        }

        // Blocks the calling thread on the async lookup; ConfigureAwait(false) inside avoids a
        // deadlock on the UI thread.
        var result = function().GetAwaiter().GetResult();

        // AddOrGetExisting keeps an entry added meanwhile, but this call still returns its own
        // freshly computed value.
        this.featureFlagCache.AddOrGetExisting(
            featureName,
            result,
            DateTimeOffset.UtcNow.AddHours(1));

        return result;
    }
}
