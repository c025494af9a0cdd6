/*
 * Runs the window that requests files by email: it builds its view model, binds it before the XAML
 * loads, and closes when that view model asks. Load and Reload start the view model's async load
 * without waiting for it, so a window can open at once or be reused with new arguments. On
 * closing, the window clears the inner control's busy flag, detaches its handlers, and resets both
 * the view model and the embedded control.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Enums;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.ViewModels.Services;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Controls.Request.Unified;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services.Share;
using MeldaRix.Client.Windows.Ui.ViewModels.Request.Unified;

namespace MeldaRix.Client.Windows.Ui.Windows.Request.Unified
{
	public partial class RequestEmailWindow : RequestWindow
	{
		protected override AnalyticsPage Page => AnalyticsPage.RequestEmail;

		protected override System.Windows.Controls.Grid BaseLayoutRoot => LayoutRoot;

		private RequestEmailWindowViewModel LoadDataContext()
		{
			RequestEmailWindowViewModel viewModel = GetViewModel();
			// The view model is assigned before InitializeComponent runs, so XAML bindings resolve
			// against it as soon as the controls are created.
			base.DataContext = viewModel;
			return viewModel;
		}

		private RequestEmailWindowViewModel GetViewModel()
		{
			SimpleIoc serviceLocator = Ioc.ServiceLocator;
			// Each dependency is resolved from the shared SimpleIoc container, so every window
			// gets whatever instances that container is configured to hand out.
			return new RequestEmailWindowViewModel(serviceLocator.GetInstance<IAppService>(), serviceLocator.GetInstance<GalaSoft.MvvmLight.Messaging.IMessenger>(), serviceLocator.GetInstance<IUIDispatcherService>(), serviceLocator.GetInstance<IIdentityService>(), serviceLocator.GetInstance<IItemShareService>(), serviceLocator.GetInstance<IContactService>(), serviceLocator.GetInstance<IViewModelService>(), serviceLocator.GetInstance<ILocalUserService>(), serviceLocator.GetInstance<ICapabilityService>());
		}

		public RequestEmailWindow()
		{
			RequestEmailWindowViewModel requestEmailWindowViewModel = LoadDataContext();
			InitializeComponent();
			requestEmailWindowViewModel.RequestEmailWindowClose += RequestByEmailControlViewModel_RequestEmailWindowClose;
			base.Closing += RequestWindow_Closing;
			base.Name = "RequestEmailWindow";
			// The message is built by nesting two formats: the app title goes into the
			// share-by-email action text, and that text goes into the connection-unavailable
			// message.
			NetworkUnavailableOverlay.MessageText = string.Format(AppResources.Message_ConnectionUnavailableNoAction, string.Format(AppResources.Action_ShareEmail, Globals.AppTitle));
		}

		public RequestEmailWindow(SendType sendType, Folder parentFolder)
			: this()
		{
			// The load is not awaited, so the constructor returns before the data arrives.
			Load(sendType, parentFolder).Forget();
		}

		/// <summary>
		/// Lets a caller reuse an open window for a new folder and send type; it returns the same
		/// instance so calls can be chained.
		/// </summary>
		public RequestEmailWindow Reload(SendType sendType, Folder parentFolder)
		{
			Load(sendType, parentFolder).Forget();
			return this;
		}

		public async Task Load(SendType sendType, Folder destinationFolder)
		{
			await (base.DataContext as RequestEmailWindowViewModel)?.LoadAsync(destinationFolder, sendType);
		}

		private void RequestWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (base.DataContext is RequestEmailWindowViewModel requestEmailWindowViewModel && requestEmailWindowViewModel.RequestByEmailControlViewModel != null)
			{
				// Clears the busy flag on the inner control's view model, when one exists, before
				// the window goes away.
				requestEmailWindowViewModel.RequestByEmailControlViewModel.IsBusy = false;
			}
			UnRegisterEvent();
		}

		private void UnRegisterEvent()
		{
			if (base.DataContext is RequestEmailWindowViewModel requestEmailWindowViewModel)
			{
				requestEmailWindowViewModel.RequestEmailWindowClose -= RequestByEmailControlViewModel_RequestEmailWindowClose;
				// The Closing handler removes itself, but only when the data context is still the
				// expected view model.
				base.Closing -= RequestWindow_Closing;
				requestEmailWindowViewModel.Reset();
			}
			// The embedded control is reset whether or not the view model was found.
			RequestByEmailControl.Reset();
		}

		private void RequestByEmailControlViewModel_RequestEmailWindowClose(object sender, System.EventArgs e)
		{
			// The view model's close request goes through the dispatcher service instead of
			// calling Close directly.
			DispatcherService.CheckBeginInvokeOnUI(Close);
		}
	}
}
