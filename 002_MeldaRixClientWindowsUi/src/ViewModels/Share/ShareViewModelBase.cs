/*
 * Abstract base for share view models that holds the items being shared and works out which folder
 * they belong to. It fetches the box folder through the service locator and raises two events, so
 * a subclass can signal a switch to the single-share window or a change in the items to share.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using System;
using MeldaRix.Client.Windows.Models.Extensions;
using MeldaRix.Client.Windows.Util.Extensions;
using MeldaRix.Client.Enums;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using System.Collections.Generic;
using System.Linq;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using Ioc = GalaSoft.MvvmLight.Ioc;


namespace MeldaRix.Client.Windows.Ui.ViewModels.Share
{

    public abstract class ShareViewModelBase : SFViewModelBase
    {
        public delegate Task ShowDialogDelegate(SendType sendType, Folder parentFolder, IList<Item> itemsToShare);

        public event EventHandler<ItemsShareChangedEventArgs> ChangeToSingleShareWindow;

        public event EventHandler<ItemsShareChangedEventArgs> ItemsToShareChanged;

        /// <summary>
        /// Starts as an empty list, so subclasses can read or add to it without a null check.
        /// </summary>
        protected IList<Item> ItemsToShare = new List<Item>();

        protected ShareViewModelBase(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService) 
            : base(appService, messenger, dispatcherService, identityService)
        {
        }

        protected void SetBusy(bool value)
        {
            IsBusy = value;
        }

        public Folder GetParentFolderForItems(IList<Item> items)
        {
            // Any item whose Id is "top" makes the result null, and so does an empty list. The
            // empty check has to stay ahead of items[0].
            if (items.Any(i => i.Id == "top")) 
            {
                return null;
            }
            if (items.IsEmpty()) 
            {
                return null;
            }

            // The first item's parent is the default, but the parent of the first item found
            // inside a file box wins. For example, if items[1] is in a file box and items[0] is
            // not, the file box folder is returned.
            var parent = items[0].Parent;
            var fileBoxParent = items.FirstOrDefault(i => i.Parent.IsFileBox())?.Parent;
            parent = fileBoxParent ?? parent;
            return (Folder)parent;
        }

        public Folder GetBox()
        {
            // Resolves IBoxActions from the service locator on each call instead of taking it
            // through the constructor.
            return Ioc.ServiceLocator.GetInstance<IBoxActions>().GetBox(AppService, IdentityService);
        }

        public void OnChangeToSingleShareWindow(ItemsShareChangedEventArgs e)
        {
            ChangeToSingleShareWindow?.Invoke(this, e);
        }

        public virtual void OnItemsToShareChanged(object sender, ItemsShareChangedEventArgs e)
        {
            ItemsToShareChanged?.Invoke(this, e);
        }
    }
}
