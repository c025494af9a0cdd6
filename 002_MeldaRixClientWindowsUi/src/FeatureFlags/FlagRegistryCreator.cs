/*
 * Builds the feature-flag registry that the Windows client queries. Each flag is built with the
 * FeatureConfigurationProvider resolved from the container and a default state. It is stored under
 * a registry key that may differ from the feature name the provider is asked about. Switch flags
 * either run side effects or return a value, and numeric flags return an integer. The side effects
 * include choosing which login view factory or web-pop auth token provider gets registered in the
 * container. Adding two flags with the same key throws, so keys must stay unique.
 */
using System.Collections.Generic;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Client.Windows.Cbfs.GPO;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.Settings;
using MeldaRix.Client.Windows.Ui.Views;
using MeldaRix.Client.Windows.Ui.WebView2;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop.OIDCWebPopAuth;

namespace MeldaRix.Client.Windows.Ui.FeatureFlags
{
    public class FlagRegistryCreator
    {
        /// <summary>
        /// Creates a new instance of FlagRegistry
        /// </summary>
        /// <param name="ioc">IOC to be used when creating the registry</param>
        /// <returns>A FlagRegistry with all flags defined</returns>
        public FlagRegistry CreateRegistry(ISimpleIoc ioc)
        {
            // A fresh registry per call; flags are added under their keys in the order below.
            var registry = new FlagRegistry();

            // The provider must already be registered in the container; every flag below is bound
            // to this one instance.
            var provider = ioc.GetInstance<FeatureConfigurationProvider>();

            // Feature name and key are identical here. Off registers the WebBrowser login factory;
            // on prefers WebView2 but falls back to WebBrowser when WebView2 is not installed.
            AddFeatureFlag(
                registry,
                provider,
                "sfwin_use_webview2",
                "sfwin_use_webview2", // true = use webview2, false = use webbrowser control and skip detection logic
                true,
                () => RegisterLoginViewWithWebBrowser(ioc),
                () => RegisterLoginViewWithWebView2(ioc));

            // Numeric flags take their default from settings; the first string is the feature name
            // the provider resolves, and the second is only the registry key.
            this.AddNumericFeatureFlag(
                registry,
                provider,
                "cloud-native-standard-upload-threshold",
                "cloud-native-standard-upload-threshold-bytes",
                FileUploaderSettings.DefaultStandardUploadThreshold
            );

            // Example: lookups use the key ens-subscription-crawler-callback, while the provider
            // resolves ens-subscription-filesystem, with a default of 3.
            this.AddNumericFeatureFlag(
                registry,
                provider,
                "ens-subscription-filesystem",
                "ens-subscription-crawler-callback",
                3
            );

            // ens-subscription-user-navigation is resolved by the provider and stored under
            // ens-subscription-winfsp-callback, with a default of 4.
            this.AddNumericFeatureFlag(
                registry,
                provider,
                "ens-subscription-user-navigation",
                "ens-subscription-winfsp-callback",
                4
            );

            // A value flag: off yields UploadMethod.Threaded and on yields
            // UploadMethod.CloudNativeMultiPart, with on as the default state.
            AddFeatureFlag<UploadMethod>(
                registry,
                provider,
                "cloud-native-multi-part-upload",
                "multi-part-upload-method",
                true,
                () => UploadMethod.Threaded,
                () => UploadMethod.CloudNativeMultiPart
            );

            // Like most switches below, the delegates just return the state as a bool; this one
            // has a default state of off.
            AddFeatureFlag(
                registry,
                provider,
                "allow-non-atomic-moves",
                "handle-non-atomic-moves",
                false,
                () => false,
                () => true
            );           

            AddFeatureFlag(
                registry,
                provider,
                "enable-COMServer",
                "COM-server-registration",
                true,
                () => false,
                () => true
            );

            // A request-based flag: even when on, the result is true only if the supplied
            // GpoFolderRedirection reports IsDesktopFolder; when off it is always false.
            AddFeatureFlag(
                registry,
                provider,
                "save-desktop-icon-positions",
                "save-desktop-icon-positions",
                true,
                (GpoFolderRedirection redirection) => false,
                (GpoFolderRedirection redirection) => redirection.IsDesktopFolder
            );

            // Registered with a default of 100.
            this.AddNumericFeatureFlag(
                registry,
                provider,
                "pendo-sampling-percentage",
                "pendo-sampling-percentage",
                100
            );

            AddFeatureFlag(
                registry,
                provider,
                "use-toast-notifications",
                "use-toast-notifications",
                true,
                () => false,
                () => true
            );            
            
            AddFeatureFlag(
                registry,
                provider,
                "prevent-upload-self-conflict",
                "prevent-upload-self-conflict",
                true,
                () => false,
                () => true
            );

            AddFeatureFlag(
                registry,
                provider,
                "modify-browser-user-agent",
                "modify-browser-user-agent",
                false,
                () => false,
                () => true
            );

            // Both branches register an IWebPopAuthTokenProvider only if none is registered yet,
            // so whichever branch runs first decides the provider; the result is true for OIDC and
            // false for the legacy provider.
            AddFeatureFlag(
                registry,
                provider,
                "sfwin_use_oidc",
                "sfwin_use_oidc",
                false,
                () => RegisterWebPopAuthTokenProvider(ioc),
                () => RegisterOIDCWebPopAuthTokenProvider(ioc)
            );

            AddFeatureFlag(
                registry,
                provider,
                "sfwin_use_bff",
                "sfwin_use_bff",
                false,
                () => false,
                () => true
            );

            AddFeatureFlag(
                registry,
                provider,
                "sfwin_use_new_virtual_ttl",
                "sfwin_use_new_virtual_ttl",
                true,
                () => false,
                () => true
            );


            AddFeatureFlag(
                registry,
                provider,
                "sfwin_use_top_level_last_refresh_time_for_stale",
                "sfwin_use_top_level_last_refresh_time_for_stale",
                true,
                () => false,
                () => true
            );

            // Naming defaultState and then passing positional arguments compiles because the named
            // argument sits in its own position.
            AddFeatureFlag(
                registry,
                provider,
                "sfwin_enable_throttling_ens_events",
                "sfwin_enable_throttling_ens_events",
                defaultState: true,
                () => false,
                () => true
            );

            AddFeatureFlag(
                registry,
                provider,
                "sfwin_enable_antivirus_process_detection",
                "sfwin_enable_antivirus_process_detection",
                defaultState: true,
                () => false,
                () => true
            );

            AddFeatureFlag(
                registry,
                provider,
                "sfwin_disable_connector_connection",
                "sfwin_disable_connector_connection",
                defaultState: true,
                () => false,
                () => true
            );

            AddFeatureFlag(
                registry,
                provider,
                "sfwin_enable_lazy_crawler",
                "sfwin_enable_lazy_crawler",
                defaultState: true,
                () => false,
                () => true
            );

            AddFeatureFlag(
                registry,
                provider,
                "sfwin_enable_force_refresh_on_ens_404",
                "sfwin_enable_force_refresh_on_ens_404",
                defaultState: true,
                () => false,
                () => true
            );

            // Has a default state of off, as do sfwin_use_oidc and sfwin_use_bff; the other sfwin_
            // switches default to on.
            AddFeatureFlag(
                registry,
                provider,
                "sfwin_enable_oakwood_resources",
                "sfwin_enable_oakwood_resources",
                defaultState: false,
                () => false,
                () => true
            );

            return registry;
        }

        /// <summary>
        /// Builds an integer flag; the default of type T is converted with Convert.ToInt32, so a
        /// value outside int range throws OverflowException, and a non-convertible T throws as
        /// well.
        /// </summary>
        void AddNumericFeatureFlag<T>(FlagRegistry registry,
            FeatureConfigurationProvider provider,
            string featureName,
            string flagKey,
            T defaultState)
        {
            var flag = FeatureFlag<T>.Numeric(featureName)
                            .WithProvider(provider)
                            .WithDefaultState(System.Convert.ToInt32(defaultState));
            // A duplicate key aborts registry creation with an InvalidOperationException naming
            // the key.
            if (!registry.TryAdd<FeatureFlag<T>>(flagKey, flag))
            {
                throw new System.InvalidOperationException("Flag " + flagKey + " already exists");
            }
        }

        /// <summary>
        /// A switch flag whose on and off delegates are actions run for their side effects,
        /// returning nothing.
        /// </summary>
        void AddFeatureFlag(FlagRegistry registry,
            FeatureConfigurationProvider provider,
            string featureName,
            string flagKey,
            bool defaultState,
            System.Action off,
            System.Action on)
        {
            var flag = FeatureFlag.Switch(featureName)
                            .WithProvider(provider)
                            .WithDefaultState(defaultState)
                            .Off(off)
                            .On(on);
            if (!registry.TryAdd<FeatureFlag>(flagKey, flag))
            {
                throw new System.InvalidOperationException("Flag " + flagKey + " already exists");
            }
        }
        /// <summary>
        /// A switch flag whose delegates produce a value of type T, such as an enum or a bool.
        /// </summary>
        void AddFeatureFlag<T>(FlagRegistry registry,
                    FeatureConfigurationProvider provider,
                    string featureName,
                    string flagKey,
                    bool defaultState,
                    System.Func<T> off,
                    System.Func<T> on)
                {
                    var flag = FeatureFlag<T>.Switch(featureName)
                                    .WithProvider(provider)
                                    .WithDefaultState(defaultState)
                                    .Off(off)
                                    .On(on);
                    if (!registry.TryAdd<FeatureFlag<T>>(flagKey, flag))
                    {
                        throw new System.InvalidOperationException("Flag " + flagKey + " already exists");
                    }
                }
        /// <summary>
        /// A switch flag whose delegates map a request object to a result, so the outcome can
        /// depend on caller input.
        /// </summary>
        void AddFeatureFlag<TRequest, TResult>(FlagRegistry registry,
                            FeatureConfigurationProvider provider,
                            string featureName,
                            string flagKey,
                            bool defaultState,
                            System.Func<TRequest, TResult> off,
                            System.Func<TRequest, TResult> on)
        {
            var flag = FeatureFlag<TRequest, TResult>.Switch(featureName)
                            .WithProvider(provider)
                            .WithDefaultState(defaultState)
                            .Off(off)
                            .On(on);
            if (!registry.TryAdd<FeatureFlag<TRequest, TResult>>(flagKey, flag))
            {
                throw new System.InvalidOperationException("Flag " + flagKey + " already exists");
            }
        }

        /// <summary>
        /// Same shape with Task-returning delegates; the flag is added to the registry as
        /// AsyncFeatureFlag&lt;TRequest, TResult&gt;.
        /// </summary>
        void AddAsyncFeatureFlag<TRequest, TResult>(FlagRegistry registry,
            FeatureConfigurationProvider provider,
            string featureName,
            string flagKey,
            bool defaultState,
            System.Func<TRequest, System.Threading.Tasks.Task<TResult>> off,
            System.Func<TRequest, System.Threading.Tasks.Task<TResult>> on)
        {
            var flag = FeatureFlag<TRequest, TResult>.Switch(featureName)
                            .WithProvider(provider)
                            .WithDefaultState(defaultState)
                            .OffAsync(off)
                            .OnAsync(on);
            if (!registry.TryAdd<AsyncFeatureFlag<TRequest, TResult>>(flagKey, flag))
            {
                throw new System.InvalidOperationException("Flag " + flagKey + " already exists");
            }
        }
        /// <summary>
        /// Does nothing if a login view factory is already registered. Otherwise it registers the
        /// WebView2 factory only when the WebView2 service reports it installed, and the WebBrowser
        /// factory if not.
        /// </summary>
        void RegisterLoginViewWithWebView2(ISimpleIoc ioc)
        {
            if (!ioc.IsRegistered<ILoginViewFactory>())
            {
                var webView2Service = ioc.GetInstance<IWebView2Service>();
                if (webView2Service.IsInstalled())
                {
                    ioc.Register<ILoginViewFactory, WebView2LoginViewFactory>();
                }
                else
                {
                    RegisterLoginViewWithWebBrowser(ioc);
                }
            }
        }

        /// <summary>
        /// Guarded the same way, so a second call never re-registers the factory.
        /// </summary>
        void RegisterLoginViewWithWebBrowser(ISimpleIoc ioc)
        {
            if (!ioc.IsRegistered<ILoginViewFactory>())
            {
                ioc.Register<ILoginViewFactory, WebBrowserLoginViewFactory>();
            }
        }

        /*
         * Using OIDC challenge response for authenticating API calls.
         * If the flag is true, the system will route API authentication through OpenID Connect (OIDC) authentication,
         * If the flag is false, the preexisting method will handle authentication. Switches between two methods: OIDC and legacy"
        */
        bool RegisterOIDCWebPopAuthTokenProvider(ISimpleIoc ioc)
        {
            // The guard keeps any existing provider registration; the constant true return is the
            // value the OIDC flag yields when on.
            if (!ioc.IsRegistered<IWebPopAuthTokenProvider>())
            {
                ioc.Register<IWebPopAuthTokenProvider, OIDCWebPopAuthTokenProvider>();
            }
            return true;
        }

        /// <summary>
        /// Legacy counterpart: registers WebPopAuthTokenProvider if none exists and always returns
        /// false, the value of the OIDC flag when off.
        /// </summary>
        bool RegisterWebPopAuthTokenProvider(ISimpleIoc ioc)
        {
            if (!ioc.IsRegistered<IWebPopAuthTokenProvider>())
            {
                ioc.Register<IWebPopAuthTokenProvider, WebPopAuthTokenProvider>();
            }
            return false;
        }       
    }
}
