/*
 * Base class for the unified share windows. It sets the startup position and caps the height at
 * the work area. As the height changes, it moves the window so it stays vertically centred, unless
 * ManuallyPositioning is set. It can open the email dialog over itself. When a view model raises
 * ChangeToSingleShareWindow, it replaces itself with a ShareLinkWindow at the same position.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Windows.Ui.ViewModels.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using MeldaRix.Client.Windows.Ui.Windows.Share.Unified;

namespace MeldaRix.Client.Windows.Ui.Windows.Share.Unified
{
	public abstract class ShareWindow : BaseWindow
	{
		/// <summary>
		/// Set by BindChangeToSingleShareWindowEvent and passed on to the ShareLinkWindow that
		/// replaces this window; it defaults to true.
		/// </summary>
		private bool ShowEmailOption { get; set; } = true;

		public bool ManuallyPositioning { get; set; }

		protected ShareWindow()
		{
			base.WindowStartupLocation = ((base.Owner == null) ? System.Windows.WindowStartupLocation.CenterScreen : System.Windows.WindowStartupLocation.CenterOwner);
			base.MaxHeight = System.Windows.SystemParameters.WorkArea.Height;
		}

		protected override void OnRenderSizeChanged(System.Windows.SizeChangedInfo sizeInfo)
		{
			base.OnRenderSizeChanged(sizeInfo);
			if (!ManuallyPositioning && sizeInfo.HeightChanged)
			{
				// Moving Top by half the height change keeps the window's centre fixed. For
				// example, going from 600 to 500 pixels moves Top down by 50.
				base.Top += (sizeInfo.PreviousSize.Height - sizeInfo.NewSize.Height) / 2.0;
			}
		}

		protected async Task ShowEmailDialog(SendType sendType, Folder parentFolder, IList<Item> itemsToShare)
		{
			ShareEmailWindow shareEmailWindow = new ShareEmailWindow(isDialog: true);
			// The load is awaited before the owner is set and the dialog shown, so the dialog
			// opens with its data already loaded.
			await shareEmailWindow.Load(sendType, parentFolder, itemsToShare);
			shareEmailWindow.Owner = this;
			shareEmailWindow.ShowDialog();
		}

		public void ViewModel_ChangeToSingleShareWindow(object sender, ItemsShareChangedEventArgs e)
		{
			ShareLinkWindow shareLinkWindow = new ShareLinkWindow(e.SendType, ShareActionType.Link, e.ParentFolder, e.NewItems, ShowEmailOption)
			{
				ManuallyPositioning = true,
				Left = base.Left,
				Top = base.Top
			};
			shareLinkWindow.Show();
			shareLinkWindow.ManuallyPositioning = false;
			Close();
			if (base.DataContext is ShareViewModelBase shareViewModelBase)
			{
				// The handler is detached after closing, and only when the data context derives
				// from ShareViewModelBase.
				shareViewModelBase.ChangeToSingleShareWindow -= ViewModel_ChangeToSingleShareWindow;
			}
		}

		protected void BindChangeToSingleShareWindowEvent(bool showEmailOption)
		{
			ShowEmailOption = showEmailOption;
			if (base.DataContext is ShareViewModelBase shareViewModelBase)
			{
				// Subscribes only if the data context is already set, so derived windows must
				// assign it before calling this.
				shareViewModelBase.ChangeToSingleShareWindow += ViewModel_ChangeToSingleShareWindow;
			}
		}
	}
}
