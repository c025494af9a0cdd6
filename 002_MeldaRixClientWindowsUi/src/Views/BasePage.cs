/*
 * Provides the shared base for navigation pages. Each time the page's Loaded event fires, it
 * registers messenger handlers, reports whether this is the first load or a return, and then runs
 * the subclass's asynchronous loading. Unloaded removes the handlers again. Subclasses read their
 * input from the NavigationContext passed to the constructor through typed helpers, and get
 * application services from the service locator. Property-change notification is raised by hand
 * through OnPropertyChanged.
 */
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.ApiWrapper;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Windows;
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using AutoNotifier;

namespace MeldaRix.Client.Windows.Ui.Views
{
    /// <summary>
    /// Treat a base page like a BaseWindow.
    /// </summary>
    public abstract class BasePage : Page, IAutoNotifier, IPage
    {
        protected NavigationEventArgs NavigationEventArgs;

        protected NavigationContext NavigationContext;

        /// <summary>
        /// Set on the first Loaded event and never cleared, so a page that is unloaded and loaded
        /// again reports every later load as Back.
        /// </summary>
        private bool isLoaded;

        protected BasePage(NavigationContext context)
        {
            NavigationContext = context;

            Loaded += BasePage_Loaded;
            Unloaded += BasePage_Unloaded;
        }

        private async void BasePage_Loaded(object sender, RoutedEventArgs e)
        {
            // Handlers are registered before OnNavigatedTo and LoadAsync run, so messages sent
            // during loading already reach the page. Unloaded undoes this, so each load registers
            // afresh.
            RegisterMessages();

            NavigationMode mode;
            if (!isLoaded)
            {
                mode = NavigationMode.New;
                isLoaded = true;
            }
            else
            {
                mode = NavigationMode.Back;
            }

            OnNavigatedTo(mode);
            // Awaited with a default token, which can never be cancelled.
            await LoadAsync(mode, default(CancellationToken));
        }

        private void BasePage_Unloaded(object sender, RoutedEventArgs e)
        {
            UnregisterMessages();
        }

        /// <summary>
        /// Resolved from the service locator on every access rather than cached.
        /// </summary>
        protected ILoginService CurrentApp
        {
            get { return ServiceLocator.Current.GetInstance<ILoginService>(); }
        }

        protected IAppService AppService
        {
            get { return ServiceLocator.Current.GetInstance<IAppService>(); }
        }

        /// <summary>
        /// Good for things like progress indication or other asynchronous loading
        /// </summary>
        protected virtual Task LoadAsync(NavigationMode mode, CancellationToken token)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Called when the page is loaded
        /// Populate any Ioc.Messenger Register() calls here
        /// </summary>
        protected virtual void RegisterMessages() { }

        /// <summary>
        /// Called when the page is unloaded. 
        /// The UnregisterMessages doesn't have to unload all registered messages for the provided object instance
        /// </summary>
        protected virtual void UnregisterMessages()
        {
            // Removes every registration this instance holds on that messenger, whatever
            // RegisterMessages added.
            Ioc.Messenger.Unregister(this);
        }

        protected T GetNavigationParameter<T>(Func<T> defaultValue = null)
        {
            if (NavigationContext == null ||
                NavigationContext.NavigationParameter == null)
            {
                return defaultValue != null ? defaultValue() : default(T);
            }

            var testedType = NavigationContext.NavigationParameter;
            // For example, with a string parameter and T of int, the test fails and the fallback
            // runs, giving 0 when no factory is passed.
            if (testedType is T)
            {
                return (T)NavigationContext.NavigationParameter;
            }

            return defaultValue != null ? defaultValue() : default(T);
        }

        /// <summary>
        /// if you want the Id of a Navigation, but want to type it.
        /// Kept strict typing here so that only referenced types can sidle up
        /// </summary>
        protected T GetNavigationId<T>(Func<T> defaultValue = null) where T : class
        {
            if (NavigationContext != null &&
                NavigationContext.NavigationId != null)
            {
                // A non-null id that is not a T yields null here; the defaultValue factory is only
                // used when the context or the id is null.
                return NavigationContext.NavigationId as T;
            }

            return defaultValue != null ? defaultValue() : default(T);
        }

        public virtual void OnNavigatedTo(NavigationMode mode) { }

        public virtual void OnNavigatedFrom(NavigationMode mode) { }

        public virtual void HideAllAdorners() { }

        public ISfWindowsMeldaRixClient MeldaRixClient
        {
            get
            {
                return ServiceLocator.Current.GetInstance<ISfWindowsMeldaRixClient>();
            }
        }

        public virtual Task RefreshAsync()
        {
            return Task.CompletedTask;
        }

        public virtual void WindowClosing()
        {
            Ioc.Messenger.Unregister(this);
        }

        public void OnPropertyChanged(string name = null)
        {
            // A null name produces event args that WPF treats as a change to all properties.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        public event PropertyChangedEventHandler PropertyChanged;

        public System.Type PageType => GetType();
        protected abstract MeldaRix.Client.Core.Services.Analytics.AnalyticsPage Page { get; }
    }
}
