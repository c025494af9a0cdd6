using Obrotro.ContentCollaboration.Libraries.FluentFlags.MetricEmitter;
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Exceptions;
using System;
using System.Collections.Generic;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using MeldaRix.Client.Windows.Cbfs.FeatureFlags;

namespace MeldaRix.Client.Windows.Ui.FeatureFlags;

/// <summary>
/// This class is Hybrid and will not be using directly. Use it in case you have a flag configured in LocalConfig.
/// This class itself initiates cache based on last successful BFF call.
/// </summary>
public class BffHybridProvider : FeatureConfigurationProvider, IFeatureFlagCachingProvider
{
    /// <summary>
    /// Local override file wins over the backend; backend answers are kept per flag type so a
    /// failing call returns the last good value, else the caller's default.
    /// </summary>
    private const string LogTag = "[BffHybridProvider]";
    private readonly FeatureConfigurationProvider localConfigProvider;
    private readonly FeatureConfigurationProvider bffProvider;
    private readonly ILocalConfig localConfig;
    private readonly ILogger logger;

    /// <summary>
    /// Caches for last successful FF evaluation
    /// </summary>
    private readonly Dictionary<string, bool> boolFlagCache = new Dictionary<string, bool>();
    private readonly Dictionary<string, string> variantFlagCache = new Dictionary<string, string>();
    private readonly Dictionary<string, int> numericFlagCache = new Dictionary<string, int>();
    private readonly Dictionary<string, float> floatFlagCache = new Dictionary<string, float>();

    /// <summary>
    /// Constructor uses dependency injection
    /// </summary>
    /// <param name="bffProvider"></param>
    /// <param name="localConfigProvider"></param>
    /// <param name="localConfig"></param>
    /// <param name="logger"></param>
    public BffHybridProvider(
        [WithKey("bffProviderKey")] FeatureConfigurationProvider bffProvider,
        [WithKey("localConfig")] FeatureConfigurationProvider localConfigProvider,
        ILocalConfig localConfig,
        ILogger logger)
    {
        this.localConfigProvider = localConfigProvider;
        this.localConfig = localConfig;
        this.logger = logger;
        this.bffProvider = bffProvider;
    }

    /// <summary>
    /// Gets a variant from either local config or BFF
    /// </summary>
    /// <param name="featureName"></param>
    /// <param name="context"></param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    public override string GetVariant(string featureName, UserContext context, string defaultValue = null)
    {
        string result;

        // Check if the flag is defined in the local config
        if (localConfig.IsVariantDefined(featureName))
        {
            result = localConfigProvider.GetVariant(featureName, context, defaultValue);
            logger.Debug($"{LogTag} Returning local config value '{result}' for flag '{featureName}'");

            return result;
        }

        try
        {
            result = bffProvider.GetVariant(featureName, context, defaultValue);
            // Only successful backend answers are stored; a failure never overwrites the last good
            // value.
            variantFlagCache[featureName] = result;
            return result;
        }
        catch
        {
            // If no valid result is found from BFF, return the cached value
            if (variantFlagCache.TryGetValue(featureName, out result))
            {
                logger.Debug($"{LogTag} Returning cached value '{result}' for flag '{featureName}'");
            }
            else // If no cached value, return the default value
            {
                result = defaultValue;
                logger.Debug($"{LogTag} Returning default value '{result}' for flag '{featureName}'");
            }
        }

        return result;
    }

    /// <summary>
    /// Gets a bool from either local config or BFF
    /// </summary>
    /// <param name="featureName"></param>
    /// <param name="context"></param>
    /// <param name="defaultValue"></param>
    /// <returns></returns>
    public override bool IsEnabled(string featureName, UserContext context, bool defaultValue = false)
    {
        bool result;

        // Check if the flag is defined in the local config
        if (localConfig.IsFlagDefined(featureName))
        {
            result = localConfigProvider.IsEnabled(featureName, context, defaultValue);
            logger.Debug($"{LogTag} Returning local config value '{result}' for flag '{featureName}'");

            return result;
        }

        try
        {
            result = bffProvider.IsEnabled(featureName, context, defaultValue);
            boolFlagCache[featureName] = result;
        }
        catch (Exception ex)
        {
            // Token failures are expected before login, so they fall back quietly without an error
            // log.
            if (ex is not OIDCTokenNotValidException)
            {
                logger.Error(ex, $"{LogTag} Getting feature flag {featureName} from BFF has exception.");
            }

            // If no valid result is found from BFF, return the cached value
            if (boolFlagCache.TryGetValue(featureName, out result))
            {
                logger.Debug($"{LogTag} Returning cached value '{result}' for flag '{featureName}'");
            }
            else // If no cached value, return the default value
            {
                result = defaultValue;
                logger.Debug($"{LogTag} Returning default value '{result}' for flag '{featureName}'");
            }
        }

        return result;
    }

    /// <summary>
    /// Gets an int from either local config or BFF
    /// </summary>
    /// <param name="featureName"></param>
    /// <param name="defaultValue"></param>
    /// <param name="context"></param>
    /// <returns></returns>
    public override int GetInt(string featureName, int defaultValue, UserContext context)
    {
        int result;

        // Check if the flag is defined in the local config
        if (localConfig.IsNumericDefined(featureName))
        {
            result = localConfigProvider.GetInt(featureName, defaultValue, context);
            logger.Debug($"{LogTag} Returning local config value '{result}' for flag '{featureName}'");

            return result;
        }

        try
        {
            result = bffProvider.GetInt(featureName, defaultValue, context);
            numericFlagCache[featureName] = result;
        }
        catch
        {
            // If no valid result is found from BFF, return the cached value
            if (numericFlagCache.TryGetValue(featureName, out result))
            {
                logger.Debug($"{LogTag} Returning cached value '{result}' for flag '{featureName}'");
            }
            else // If no cached value, return the default value
            {
                result = defaultValue;
                logger.Debug($"{LogTag} Returning default value '{result}' for flag '{featureName}'");
            }
        }

        return result;
    }

    /// <summary>
    /// Gets a float from either local config or BFF
    /// </summary>
    /// <param name="featureName"></param>
    /// <param name="defaultValue"></param>
    /// <param name="context"></param>
    /// <returns></returns>
    public override float GetFloat(string featureName, float defaultValue, UserContext context)
    {
        float result;

        // Check if the flag is defined in the local config
        if (localConfig.IsFloatDefined(featureName))
        {
            result = localConfigProvider.GetFloat(featureName, defaultValue, context);
            logger.Debug($"{LogTag} Returning local config value '{result}' for flag '{featureName}'");

            return result;
        }

        try
        {
            result = bffProvider.GetFloat(featureName, defaultValue, context);
            floatFlagCache[featureName] = result;
        }
        catch
        {
            // If no valid result is found from BFF, return the cached value
            if (floatFlagCache.TryGetValue(featureName, out result))
            {
                logger.Debug($"{LogTag} Returning cached value '{result}' for flag '{featureName}'");
            }
            else // If no cached value, return the default value
            {
                result = defaultValue;
                logger.Debug($"{LogTag} Returning default value '{result}' for flag '{featureName}'");
            }
        }

        return result;
    }

    /// <summary>
    /// Emit metrics through either BFF or local config
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="metricName"></param>
    /// <param name="context"></param>
    /// <param name="metricInfo"></param>
    public void EmitMetric<T>(string metricName, UserContext context, T metricInfo)
        where T : IMetricType
    {
        // Metrics go to the backend provider whenever one was injected; the local provider is used
        // only when it is null.
        if (this.bffProvider != null)
        {
            this.bffProvider.EmitMetric(metricName, context, metricInfo);
        }
        else
        {
            this.localConfigProvider.EmitMetric(metricName, context, metricInfo);
        }
    }

    /// <summary>
    /// Clears cache
    /// </summary>
    public void ClearCache()
    {
        this.logger.Debug($"{LogTag} Clearing feature flag cache");
        this.boolFlagCache.Clear();
        this.variantFlagCache.Clear();
        this.numericFlagCache.Clear();
        this.floatFlagCache.Clear();
    }
}
