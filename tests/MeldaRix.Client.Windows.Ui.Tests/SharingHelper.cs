using MeldaRix.Client.ApiWrapper;
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Services;
using MeldaRix.Client.SQLite.DatabaseModel;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>The client's container as the program composes it, with the store's user signed in.</summary>
    internal sealed class SharingHelper
    {
        public SharingHelper()
        {
            Ioc = DriveAndServiceHelper.Container();
            Client = (InternalMeldaRixClient)Get<ISfWindowsMeldaRixClient>();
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
