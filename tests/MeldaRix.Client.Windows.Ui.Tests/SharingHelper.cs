using System;
using System.Threading.Tasks;
using MeldaRix.Client.ApiWrapper;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using MeldaRix.Client.Windows.Cbfs.FeatureFlags;
using MeldaRix.Client.Windows.Ui.FeatureFlags;
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Services;
using MeldaRix.Client.SQLite.DatabaseModel;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.AppLifecycle;
using MeldaRix.Client.Windows.Cbfs.ViewModels;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>The client's container as the program composes it, with the store's user signed in.</summary>
    internal sealed class SharingHelper
    {
        private sealed class Notifier : IAppEventNotifier
        {
#pragma warning disable CS0067
            public event EventHandler ApplicationActivated;
            public event EventHandler ApplicationClosing;
            public event EventHandler ApplicationDeactivated;
            public event EventHandler ApplicationLaunching;
            public event EventHandler<ExceptionEventArgs> ApplicationUnhandledException;
            public event EventHandler<SessionCancelEventArgs> SessionIsEnding;
#pragma warning restore CS0067
        }

        private sealed class StoreClient : InternalMeldaRixClient, ISfWindowsMeldaRixClient
        {
            public StoreClient()
                : base("https://test.sf-api.com/sf/v3")
            {
            }

            public Task<Account> GetAccount() => Task.FromResult(Store.Account);
        }

        private readonly StoreClient client = new StoreClient();

        public SharingHelper()
        {
            Ioc = new SimpleIoc();
            Ui.Ioc.ServiceLocator = Ioc;
            try
            {
                new ServiceRegister().RegisterServices(Ioc, new Notifier(), new IViewModelProvider[] { new ViewModelProvider(), new SfWindowsViewModelProvider(), new FuseViewModelProvider() });
            }
            catch (Exception e)
            {
                // The feature-flag registry comes last and needs keyed constructor arguments; the services are registered by then.
                Console.WriteLine("RegisterServices: " + e.GetBaseException().Message);
            }

            if (!Ioc.IsRegistered<IReadOnlyFlagRegistry<string>>())
            {
                // The flags as the local configuration sets them.
                Ioc.Register(() => (FeatureConfigurationProvider)Ioc.GetInstance<ILocalConfig>());
                var flags = new FlagRegistryCreator().CreateRegistry(Ioc);
                Ioc.Register<IReadOnlyFlagRegistry<string>>(() => flags);
            }

            // The signed-in API client needs the token and environment services; the store's client stands in for it.
            Ioc.Unregister<ISfWindowsMeldaRixClient>();
            Ioc.Register<ISfWindowsMeldaRixClient>(() => client);
            Client = client;
            var me = Client.Store.CurrentUser;
            var identity = Get<IIdentityService>();
            identity.LocalUser = new LocalUser { Id = me.Id, Username = me.Username, Email = me.Email, url = me.url };
            identity.AppUser = me;
        }

        public SimpleIoc Ioc { get; }

        public InternalMeldaRixClient Client { get; }

        public Folder Root => (Folder)Client.Store.FindItem("top");

        public T Get<T>() => Ioc.GetInstance<T>();

        public T Add<T>(string name, Folder parent = null)
            where T : Item, new()
        {
            return (T)Client.Store.Add(new T { Name = name, FileName = name, Info = new ItemInfo { CanView = true, CanDownload = true, CanUpload = true, CanSend = true, CanManagePermissions = true } }, parent ?? Root);
        }
    }
}
