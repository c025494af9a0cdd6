/*
 * Loads the share link and options for a set of items through the base class's InternalLoad, using
 * the Link action type. It reports the outcome through ShareLinkError and HasError.
 * LoadByParentViewModel wraps Load and then sends an analytics event. The optional setParentBusy
 * callback is stored in the base's SetParentBusy.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Services.Share;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
	public class BundleLinkControlViewModel : ShareLinkControlBaseViewModel
	{
		public BundleLinkControlViewModel(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService,
			IItemShareService itemShareService, IClipboardService clipboardService, IMeldaRixRegistryWrapper registryHelper, ILogger logger, Action<bool> setParentBusy = null)
			: base(appService, messenger, dispatcherService, identityService, itemShareService, clipboardService, registryHelper, logger)
		{
			this.SetParentBusy = setParentBusy;
		}
		
		/// <summary>
		/// The analytics event is sent only after Load is awaited, so it carries whatever
		/// currentShareOptions holds once loading has finished.
		/// </summary>
		public async Task LoadByParentViewModel(IList<Item> itemsToShare, Folder parentFolder, SendType sendType)
		{
			await Load(itemsToShare, parentFolder, sendType);
			
			AnalyticsService.SendTrackEvent(AnalyticsService.Events.Share.GetLink(Core.Services.Analytics.LinkAction.GetBundleLink, currentShareOptions));
		}

		public async Task Load(IList<Item> itemsToShare, Folder parentFolder, SendType sendType)
		{
			// The callback clears Share and then awaits GetCurrentOptions before passing
			// currentShareOptions to UpdateShareLinkAndOptions. Reversing those two awaits would
			// pass options that have not been fetched yet.
			await InternalLoad(itemsToShare, parentFolder, sendType, ShareActionType.Link, false, async () =>
			{
				Share = null;

				await GetCurrentOptions();

				await UpdateShareLinkAndOptions(currentShareOptions);
			});
		}

		bool hasError;
		public bool HasError
		{
			get { return hasError; }
			set { Set(ref hasError, value); }
		}

		/// <summary>
		/// On success the error text is cleared. On failure the text comes from
		/// shareResult.ToDisplayString(), and HasError is raised through Set for bindings.
		/// </summary>
		protected override void HandleShareResult(ShareResult shareResult)
		{
			if (shareResult.IsSuccess)
			{
				ShareLinkError = string.Empty;
				HasError = false;
			}
			else
			{
				ShareLinkError = shareResult.ToDisplayString();
				HasError = true;
			}
		}
	}
}
