/*
 * Window view model that hosts a ViewItemsControlViewModel, created in the constructor with the
 * same services. Load forwards the items and read-only flag to the child and then sets IsLoaded.
 * Cleanup cleans up the child, resets IsLoaded, and then runs the base cleanup.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl;
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified
{
	public class ViewAllItemsWindowViewModel: SFViewModelBase
	{
		public ViewAllItemsWindowViewModel(IAppService appService, IMessenger messenger
			, IUIDispatcherService dispatcherService, IIdentityService identityService)
			: base(appService, messenger, dispatcherService, identityService)
		{
			IsLoaded = false;
			ViewItemsControlViewModel = new ViewItemsControlViewModel(AppService, MessengerInstance, DispatcherService, IdentityService);
		}

		ViewItemsControlViewModel _viewItemsControlViewModel;
		public ViewItemsControlViewModel ViewItemsControlViewModel
		{
			get { return _viewItemsControlViewModel; }
			// Raises change notification only when the reference actually changes.
			private set
			{
				if (_viewItemsControlViewModel != value)
				{
					_viewItemsControlViewModel = value;
					OnPropertyChanged();
				}
			}
		}

		public void Load(IList<Api.Client.Models.Item> items, bool isReadOnly)
		{
			ViewItemsControlViewModel.Load(items, isReadOnly);

			IsLoaded = true;
		}

		/// <summary>
		/// The child is cleaned up before the base cleanup, and IsLoaded returns to false so a
		/// later Load can set it again.
		/// </summary>
		public override void Cleanup()
		{
			ViewItemsControlViewModel.Cleanup();

			IsLoaded = false;

			base.Cleanup();
		}
	}
}
