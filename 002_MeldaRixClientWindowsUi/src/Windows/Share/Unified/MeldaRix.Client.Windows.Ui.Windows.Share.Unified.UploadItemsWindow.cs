/*
 * Hosts the add-more-items step of sharing. Its view model is built from the service locator and
 * set as the data context before the XAML loads. The window closes when the view model raises
 * UploadWindowClose. When closing, it detaches that handler and resets the view model. LoadInit
 * passes in the actions the view model will use.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified;

namespace MeldaRix.Client.Windows.Ui.Windows.Share.Unified
{
	public partial class UploadItemsWindow : ShareWindow
	{
		protected override System.Windows.Controls.Grid BaseLayoutRoot => LayoutRoot;

		protected override AnalyticsPage Page => AnalyticsPage.ShareAddMoreItems;

		public UploadItemsWindow()
		{
			// The view model exists before InitializeComponent, so bindings resolve immediately.
			base.DataContext = GetViewModel();
			InitializeComponent();
			base.Closing += UploadItemsWindow_Closing;
			// The message nests the app title in the share-by-email action text and puts that into
			// the connection-unavailable message.
			NetworkUnavailableOverlay.MessageText = string.Format(AppResources.Message_ConnectionUnavailableNoAction, string.Format(AppResources.Action_ShareEmail, Globals.AppTitle));
		}

		private void UploadItemsWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (base.DataContext is UploadItemsWindowViewModel uploadItemsWindowViewModel)
			{
				uploadItemsWindowViewModel.UploadWindowClose -= ViewModel_UploadWindowClose;
				uploadItemsWindowViewModel.Reset();
			}
		}

		private UploadItemsWindowViewModel GetViewModel()
		{
			SimpleIoc serviceLocator = Ioc.ServiceLocator;
			UploadItemsWindowViewModel uploadItemsWindowViewModel = new UploadItemsWindowViewModel(serviceLocator.GetInstance<IAppService>(), serviceLocator.GetInstance<GalaSoft.MvvmLight.Messaging.IMessenger>(), serviceLocator.GetInstance<IUIDispatcherService>(), serviceLocator.GetInstance<IIdentityService>());
			// The close subscription is made as the view model is created and removed in the
			// Closing handler.
			uploadItemsWindowViewModel.UploadWindowClose += ViewModel_UploadWindowClose;
			return uploadItemsWindowViewModel;
		}

		private void ViewModel_UploadWindowClose(object sender, EventArgs e)
		{
			Close();
		}

		/// <summary>
		/// Does nothing if the data context is not an UploadItemsWindowViewModel.
		/// </summary>
		public void LoadInit(IAddMoreItemsActions addMoreItemsActions)
		{
			(base.DataContext as UploadItemsWindowViewModel)?.Load(addMoreItemsActions);
		}
	}
}
