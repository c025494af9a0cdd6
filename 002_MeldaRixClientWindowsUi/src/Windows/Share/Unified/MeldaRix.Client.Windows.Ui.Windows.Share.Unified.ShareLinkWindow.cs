/*
 * Shows a share link for the chosen items and swaps itself for a bundle window when the item set
 * changes. Its view model gets the base class's email dialog as a callback and raises
 * ItemsToShareChanged. The replacement window opens at this window's position. Four flags drive a
 * resize loop. After the first render, the window sizes to its content. A later sub-control layout
 * change marks a pending resize, which the next LayoutUpdated carries out. The SizeChanged that
 * follows each resize pins MinHeight to the new height.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Controls.Share.Unified;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using MeldaRix.Client.Windows.Util.Clock;

namespace MeldaRix.Client.Windows.Ui.Windows.Share.Unified
{
	public partial class ShareLinkWindow : ShareWindow
	{
		/// <summary>
		/// Stays false until the first render, so layout changes reported before then are ignored;
		/// ContentRendered does the first resize itself.
		/// </summary>
		private bool isContentRendered;

		/// <summary>
		/// Marks a pending resize. LayoutUpdated fires often, and this flag limits it to one resize
		/// for each reported sub-control change.
		/// </summary>
		private bool controlLayoutChanged;

		/// <summary>
		/// Set just before SizeToContent, so the SizeChanged that follows is known to be the result
		/// of that resize.
		/// </summary>
		private bool resizingToContent;

		/// <summary>
		/// Picks which bundle window replaces this one when the item set changes.
		/// </summary>
		private bool showSendEmailOption;

		protected override AnalyticsPage Page => AnalyticsPage.ShareLink;

		protected override System.Windows.Controls.Grid BaseLayoutRoot => LayoutRoot;

		public ShareLinkWindow(SendType sendType, ShareActionType shareActionType, Folder parentFolder, IList<Item> itemsToShare, bool showSendEmailOption)
		{
			// The ItemsToShareChanged subscription is made here, before the XAML loads.
			LoadDataContext();
			InitializeComponent();
			base.Closed += ShareLinkWindow_Closed;
			LoadInit((ShareLinkWindowViewModel)base.DataContext, sendType, shareActionType, parentFolder, itemsToShare, showSendEmailOption);
		}

		private void ShareLinkWindow_Closed(object sender, EventArgs e)
		{
			if (base.DataContext is ShareLinkWindowViewModel shareLinkWindowViewModel)
			{
				// The handlers are detached and the view model is reset only when the data context
				// is still a ShareLinkWindowViewModel.
				base.Closed -= ShareLinkWindow_Closed;
				shareLinkWindowViewModel.ItemsToShareChanged -= ViewModel_ItemsToShareChanged;
				shareLinkWindowViewModel.Reset();
			}
		}

		public ShareLinkWindow Reload(SendType sendType, ShareActionType shareActionType, Folder parentFolder, IList<Item> itemsToShare, bool showSendEmailOption)
		{
			// Reload keeps the subscription made at construction and only reloads the data.
			LoadInit((ShareLinkWindowViewModel)base.DataContext, sendType, shareActionType, parentFolder, itemsToShare, showSendEmailOption);
			return this;
		}

		private void LoadDataContext()
		{
			ShareLinkWindowViewModel viewModel = GetViewModel();
			viewModel.ItemsToShareChanged += ViewModel_ItemsToShareChanged;
			base.DataContext = viewModel;
		}

		private ShareLinkWindowViewModel GetViewModel()
		{
			SimpleIoc serviceLocator = Ioc.ServiceLocator;
			return new ShareLinkWindowViewModel(serviceLocator.GetInstance<IAppService>(), serviceLocator.GetInstance<GalaSoft.MvvmLight.Messaging.IMessenger>(), serviceLocator.GetInstance<IUIDispatcherService>(), serviceLocator.GetInstance<IIdentityService>(), serviceLocator.GetInstance<IItemShareService>(), serviceLocator.GetInstance<IClipboardService>(), serviceLocator.GetInstance<IClock>(), serviceLocator.GetInstance<IMeldaRixRegistryWrapper>(), serviceLocator.GetInstance<ILogger>(), serviceLocator.GetInstance<ITransferQueue>(), serviceLocator.GetInstance<IInternalActionService>(), serviceLocator.GetInstance<ICapabilityService>(), ShowEmailDialog);
		}

		private void LoadInit(ShareLinkWindowViewModel shareLinkWindowViewModel, SendType sendType, ShareActionType shareActionType, Folder parentFolder, IList<Item> itemsToShare, bool showSendEmailOption)
		{
			this.showSendEmailOption = showSendEmailOption;
			// Loading is not awaited; if the data context is not the expected type, nothing loads.
			shareLinkWindowViewModel?.LoadAsync(sendType, shareActionType, parentFolder, itemsToShare, showSendEmailOption).Forget();
		}

		private void ViewModel_ItemsToShareChanged(object sender, ItemsShareChangedEventArgs e)
		{
			// A window showing the email option becomes a ShareBundleWindow; otherwise it becomes
			// a ShareBundleGetLinkWindow.
			ShareWindow shareWindow = (showSendEmailOption ? (ShareWindow)new ShareBundleWindow(e.SendType, e.ParentFolder, e.NewItems, e.AddMoreItemsActions) : new ShareBundleGetLinkWindow(e.SendType, e.ParentFolder, e.NewItems, e.AddMoreItemsActions));
			shareWindow.WindowStartupLocation = System.Windows.WindowStartupLocation.Manual;
			// ManuallyPositioning stays on while the new window first sizes itself, so the base
			// class does not shift its Top away from this window's position; it is turned off
			// after Show so later height changes recentre it.
			shareWindow.ManuallyPositioning = true;
			shareWindow.Left = base.Left;
			shareWindow.Top = base.Top;
			shareWindow.Show();
			shareWindow.ManuallyPositioning = false;
			// This window closes only after its replacement is shown.
			Close();
		}

		private void ResizeToContent()
		{
			resizingToContent = true;
			// MinHeight is reset first so the window can also shrink. For example, content going
			// from 500 to 400 pixels resizes to 400, and SizeChanged then pins MinHeight at 400.
			base.MinHeight = 0.0;
			base.SizeToContent = System.Windows.SizeToContent.WidthAndHeight;
		}

		private void ShareWindow_ContentRendered(object sender, EventArgs e)
		{
			ResizeToContent();
			isContentRendered = true;
		}

		private void GetLinkControl_SubControlsLayoutChanged(object sender, EventArgs e)
		{
			if (isContentRendered)
			{
				controlLayoutChanged = true;
			}
		}

		private void GetLinkControl_LayoutUpdated(object sender, EventArgs e)
		{
			if (controlLayoutChanged)
			{
				controlLayoutChanged = false;
				ResizeToContent();
			}
		}

		private void ShareWindow_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e)
		{
			if (resizingToContent)
			{
				resizingToContent = false;
				// Pinning MinHeight to the height just reached stops the user from dragging the
				// window shorter than its content.
				base.MinHeight = base.ActualHeight;
			}
		}
	}
}
