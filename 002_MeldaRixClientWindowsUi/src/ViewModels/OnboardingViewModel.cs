/*
 * Tracks whether onboarding has been seen through a boolean stored in the settings provider, and
 * offers two onboarding actions. ShouldShowOnboarding is static so a caller can decide before
 * creating the view model, and SetOnboardingSeen records the flag afterwards. The callout command
 * posts a ShowSystemTrayMessage, which NotifyIconViewModel turns into a tray notification.
 */
using System.Collections.Generic;
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class OnboardingViewModel : SFViewModelBase
    {
        private static string OnboardingSeenKey = "SFWIN_OnboardingSeen";

        private RelayCommand showDashboardCalloutMessageCommand;
        private RelayCommand openFileExplorerCommand;

        private readonly ISettingsProvider settings;

        [AutoCommand]
        public RelayCommand ShowDashboardCalloutMessageCommand => this.showDashboardCalloutMessageCommand ?? (this.showDashboardCalloutMessageCommand = new RelayCommand(this.ExecuteShowDashboardCalloutMessageCommand));

        [AutoCommand]
        public RelayCommand OpenFileExplorerCommand => this.openFileExplorerCommand ?? (this.openFileExplorerCommand = new RelayCommand(this.ExecuteOpenFileExplorerCommand));

        public static bool ShouldShowOnboarding(ISettingsProvider settings)
        {
            bool onboardingSeen;
            // Returns true when the lookup fails or the stored value is false; only a stored true
            // hides onboarding.
            return !(settings.TryGetValue(OnboardingSeenKey, out onboardingSeen) && onboardingSeen);
        }

        public OnboardingViewModel(IAppService appService, IMessenger messenger, ISettingsProvider settings, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            this.settings = settings;
        }

        public void SetOnboardingSeen()
        {
            // Removing first lets Add write a fresh entry whether or not the key already existed;
            // Save then persists it.
            this.settings.Remove(OnboardingSeenKey);
            this.settings.Add(OnboardingSeenKey, true);
            this.settings.Save();
        }

        private void ExecuteShowDashboardCalloutMessageCommand()
        {
            this.MessengerInstance.Send(new ShowSystemTrayMessage(string.Format(AppResources.Onboarding_DashboardCalloutMessage, Globals.AppTitle), Globals.AppName));
        }

        private void ExecuteOpenFileExplorerCommand()
        {
            // Without a signed-in user the command does nothing.
            if (this.IdentityService.AppUser != null)
            {
                this.MessengerInstance.Send(new OpenFileExplorerMessage());
            }
        }

    }
}
