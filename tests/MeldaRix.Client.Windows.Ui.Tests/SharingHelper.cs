/*
 * Builds the client's container and signs in the user already held by the client's store, so tests
 * get a client whose services treat that user as the current one. SignIn runs the login service's
 * own flow: a messenger handler answers the sign-in window's request with a fixed authorization
 * code, then the handler is removed. Add and Root put items into the store under its top folder.
 */
using System.Threading.Tasks;
using MeldaRix.Client.ApiWrapper;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.SQLite.DatabaseModel;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth.WebPop;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>The client's container as the program composes it, with the store's user signed in.</summary>
    internal sealed class SharingHelper
    {
        public SharingHelper()
        {
            Ioc = DriveAndServiceHelper.Container();
            // The cast is needed for Store, which the interface does not expose; the container
            // must resolve the interface to that class.
            Client = (InternalMeldaRixClient)Get<ISfWindowsMeldaRixClient>();
            var me = Client.Store.CurrentUser;
            var identity = Get<IIdentityService>();
            // Both identity fields are copied from the store's user, so later lookups by id, name
            // or email match the items in the store.
            identity.LocalUser = new LocalUser { Id = me.Id, Username = me.Username, Email = me.Email, url = me.url };
            identity.AppUser = me;
        }

        public SimpleIoc Ioc { get; }

        public InternalMeldaRixClient Client { get; }

        public Folder Root => (Folder)Client.Store.FindItem("top");

        public T Get<T>() => Ioc.GetInstance<T>();

        /// <summary>
        /// Signs the store's user in through the login service, the sign-in window handing on the code it is given,
        /// or signs out; the user connection service follows the login service's events.
        /// </summary>
        public void SignIn(bool signedIn)
        {
            // Initialized before any login call, so the connection service is already subscribed
            // when the login events fire.
            Get<IUserConnectionService>().Initialize();
            var login = Get<ILoginService>();
            if (!signedIn)
            {
                login.DeleteSession(LogoutReason.UserInitiatedWithPreserveCache).Wait();
                return;
            }

            // The answer is registered before CreateSession, because the session waits on the
            // sign-in window's start message.
            AnswerSignIn(this, new OAuthAuthorizationCode { Code = "code" });
            try
            {
                var session = login.CreateSession(false);
                // The 20-second bound turns a session that never completes into a failed assertion
                // rather than a hung test.
                Xunit.Assert.True(session.Wait(20000) && session.Result.IsSessionCreated);
            }
            finally
            {
                // Removed in finally so that a later sign-in request is not answered with this
                // code.
                Get<IMessenger>().Unregister<StartWebPopAuthMessage>(this);
            }
        }

        /// <summary>Answers the sign-in window's request with the given codes, one per request.</summary>
        public static void AnswerSignIn(object owner, params OAuthAuthorizationCode[] codes)
        {
            // On each start message, every given code is sent, each on its own task, so the send
            // does not run inside the messenger's delivery of the start message; keepTargetAlive
            // makes the messenger keep the closure alive.
            MeldaRix.Client.Windows.Ui.Ioc.Messenger.Register<StartWebPopAuthMessage>(owner, _ =>
            {
                foreach (var code in codes)
                {
                    Task.Run(() => MeldaRix.Client.Windows.Ui.Ioc.Messenger.Send(new FinishWebPopAuthMessage(code, null)));
                }
            }, keepTargetAlive: true);
        }

        public T Add<T>(string name, Folder parent = null)
            where T : Item, new()
        {
            // Every permission flag is set, so actions on the item are not refused for lack of
            // rights; Name and FileName are the same.
            return (T)Client.Store.Add(new T { Name = name, FileName = name, Info = new ItemInfo { CanView = true, CanDownload = true, CanUpload = true, CanSend = true, CanManagePermissions = true } }, parent ?? Root);
        }
    }
}
