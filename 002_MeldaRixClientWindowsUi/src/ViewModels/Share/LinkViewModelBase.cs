/*
 * Abstract view model base that passes its four services on to SFViewModelBase and adds a single
 * helper that decides whether a share access level warning is shown as an error.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using GalaSoft.MvvmLight.Messaging;

namespace  MeldaRix.Client.Windows.Ui.ViewModels.Share
{

    public abstract class LinkViewModelBase : SFViewModelBase
    {
        protected LinkViewModelBase(
            IAppService appService, 
            IMessenger messenger, 
            IUIDispatcherService dispatcherService, 
            IIdentityService identityService
        ) : base(appService, messenger, dispatcherService, identityService)
        {
        }

        /// <summary>
        /// A null level gives false. Of the access levels, only Download and Preview return true,
        /// and every other value falls through the switch to false.
        /// </summary>
        protected bool NeedToShowShareAccessLevelWarningAsError(ShareAccessLevel? shareAccessLevel)
        {
            if (shareAccessLevel.HasValue)
            {
                switch (shareAccessLevel)
                {
                    case ShareAccessLevel.Download:
                    case ShareAccessLevel.Preview:
                        return true;
                }
            }
            return false;
        }
    }
}
