/*
 * Walks a first-run tour through three visual states in order: explorer, actions, dashboard. Every
 * navigation handler only changes VisualStateName. Its change callback moves LayoutRoot to the
 * named state and hides the back button on the explorer page. Continue on the last page shows a
 * dashboard callout and dismisses the window. Closing runs the view model's open-file-explorer
 * command and records that onboarding was seen. Modal dialogs are hosted inside LayoutRoot instead
 * of in a separate window.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
	public partial class OnboardingWindow : BaseWindow, IPrimaryWindow
	{
		/// <summary>
		/// Defaults to an empty string, which names no state; Window_Loaded then sets the first
		/// real page.
		/// </summary>
		public static readonly DependencyProperty VisualStateNameProperty =
			DependencyProperty.Register(nameof(VisualStateName), typeof(string), typeof(OnboardingWindow), new PropertyMetadata(string.Empty, OnVisualStateNameChanged));

		private static void OnVisualStateNameChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var onboardingWindow = d as OnboardingWindow;
			if (onboardingWindow != null)
			{
				VisualStateManager.GoToElementState(onboardingWindow.LayoutRoot, e.NewValue as string, true);
				// Hidden rather than Collapsed keeps the button's space, so the layout doesn't
				// shift between pages.
				onboardingWindow.BackButton.Visibility = Equals(e.NewValue, onboardingWindow.ShowExplorerVisualState.Name)
					? Visibility.Hidden
					: Visibility.Visible;
			}
		}

		public string VisualStateName
		{
			get { return (string)GetValue(VisualStateNameProperty); }
			private set { SetValue(VisualStateNameProperty, value); }
		}

		private readonly IAppService appService;
		private OnboardingViewModel ViewModel { get; }

		public OnboardingWindow()
		{
			InitializeComponent();
			Name = nameof(OnboardingWindow);
			this.appService = ServiceLocator.Current.GetInstance<IAppService>();
            ViewModel = new OnboardingViewModel(appService, Ioc.Messenger, ServiceLocator.Current.GetInstance<ISettingsProvider>(), Ioc.DispatcherService,
                Ioc.ServiceLocator.GetInstance<IIdentityService>());
            DataContext = ViewModel;
			ViewModel.IsLoaded = true;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			VisualStateName = ShowExplorerVisualState.Name;
		}

		private void OnContinueButtonClicked(object sender, RoutedEventArgs e)
		{
			// Continue advances explorer to actions to dashboard. Any other state, including the
			// empty default, ends the tour.
			if (string.Equals(VisualStateName, ShowActionsVisualState.Name))
			{
				VisualStateName = ShowDashboardVisualState.Name;
			}
			else if (string.Equals(VisualStateName, ShowExplorerVisualState.Name))
			{
				VisualStateName = ShowActionsVisualState.Name;
			}
			else
			{
				ViewModel.ShowDashboardCalloutMessageCommand.Execute();
				Dismiss();
			}
		}

		private void OnDismissButtonClicked(object sender, RoutedEventArgs e)
		{
			Dismiss();
		}

		private void OnBackButtonClicked(object sender, RoutedEventArgs e)
		{
			// Back on the explorer page or in an unknown state does nothing.
			if (string.Equals(VisualStateName, ShowActionsVisualState.Name))
			{
				VisualStateName = ShowExplorerVisualState.Name;
			}
			else if (string.Equals(VisualStateName, ShowDashboardVisualState.Name))
			{
				VisualStateName = ShowActionsVisualState.Name;
			}
		}

		private void OnPageIndicatorButtonClicked(object sender, RoutedEventArgs e)
		{
			if (sender == ShowExplorerPageIndicatorButton)
			{
				VisualStateName = ShowExplorerVisualState.Name;
			}
			else if (sender == ShowActionsPageIndicatorButton)
			{
				VisualStateName = ShowActionsVisualState.Name;
			}
			else
			{
				// Any sender other than the two named indicators is treated as the dashboard
				// indicator.
				VisualStateName = ShowDashboardVisualState.Name;
			}
		}

		protected override AnalyticsPage Page => AnalyticsPage.Tutorial;
		protected override Grid BaseLayoutRoot => LayoutRoot;

		public override void RemoveDialog(ModalDialog dialog)
		{
			dialog.ClearValue(Grid.RowSpanProperty);
			dialog.ClearValue(Grid.ColumnSpanProperty);
			LayoutRoot.Children.Remove(dialog);
		}

		public override void ShowDialog(ModalDialog dialog)
		{
			// Spanning 100 rows and columns makes the dialog cover the whole grid. Removing it
			// first avoids adding the same element twice, and re-adding puts it last so it draws
			// above the other children.
			Grid.SetRowSpan(dialog, 100);
			Grid.SetColumnSpan(dialog, 100);
			LayoutRoot.Children.Remove(dialog);
			LayoutRoot.Children.Add(dialog);
		}

		private bool isDismissed;

		/// <summary>
		/// The flag makes repeated clicks reach Close only once.
		/// </summary>
		private void Dismiss()
		{
			if (!isDismissed)
			{
				isDismissed = true;
				Close();
			}
		}

		/// <summary>
		/// Never sets Cancel, so the window closes after these two calls.
		/// </summary>
		private void OnClosing(object sender, CancelEventArgs e)
		{
			ViewModel.OpenFileExplorerCommand.Execute();
			ViewModel.SetOnboardingSeen();
		}
	}
}
