using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Client.Windows.Cbfs.FeatureFlags;
using System.Runtime.Caching;

namespace MeldaRix.Client.Windows.Ui.FeatureFlags;

public static class DependencyInjectionExtensions
{
    /// <summary>
    /// Dependencies extension method for feature flags
    /// </summary>
    /// <param name="ioc"></param>
    public static void RegisterFeatureFlags(this SimpleIoc ioc)
    {
        // Order matters: the local config provider must exist before the hybrid provider is built,
        // and the hybrid instance is resolved once and reused as the default
        // FeatureConfigurationProvider.
        ioc.Register<ILocalConfig, LocalConfigProvider>();
        var localConfigProvider = ioc.GetInstance<ILocalConfig>();
        ioc.Register(() => localConfigProvider as FeatureConfigurationProvider, key: "localConfig");

        // The shared process-wide default cache, so flag names must not collide with other keys
        // stored there.
        ioc.Register(() => MemoryCache.Default, key: "bffFeatureFlagMemoryCache");
        ioc.Register(() => new BffProvider(ioc.GetInstance<MeldaRix.Api.Client.Logging.ILogger>(), ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.DesktopNativeBff.IDesktopNativeBffClient>(), ioc.GetInstance<MeldaRix.Client.Windows.Cbfs.Helpers.IEnvironmentHelper>(), ioc.GetInstance<MemoryCache>("bffFeatureFlagMemoryCache")));
        ioc.Register<FeatureConfigurationProvider>(() => ioc.GetInstance<BffProvider>(), "bffProviderKey");

        ioc.Register<IFeatureFlagCachingProvider>(() => new BffHybridProvider(ioc.GetInstance<FeatureConfigurationProvider>("bffProviderKey"), ioc.GetInstance<FeatureConfigurationProvider>("localConfig"), ioc.GetInstance<ILocalConfig>(), ioc.GetInstance<MeldaRix.Api.Client.Logging.ILogger>()));

        var hybridProvider = ioc.GetInstance<IFeatureFlagCachingProvider>();
        ioc.Register(() => hybridProvider as FeatureConfigurationProvider);

        // The registry is built after all providers are registered, since it resolves them from
        // the container.
        var flagRegistry = new FlagRegistryCreator().CreateRegistry(ioc);

        ioc.Register<IReadOnlyFlagRegistry<string>>(() => flagRegistry);
    }
}
