using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Messages;
using MeldaRix.Client.Resources;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class HelpWindow : BaseWindow
    {
        /// <summary>
        /// Created in the constructor and handed to the confirmation dialog as its OK command; its
        /// bool argument reaches ExecuteSendLogsCommand as isSendDatabaseChecked.
        /// </summary>
        private AsyncRelayCommand<bool> sendLogsCommand;

        public HelpWindow()
        {
            this.InitializeComponent();

            // In the designer the remaining setup is skipped, so Globals is not read and the
            // command is not created.
            if (IsInDesignMode)
            {
                return;
            }

            Name = nameof(HelpWindow);

            this.AppTitleTextBlock.Text = Globals.AppName;
            this.AppVersionTextBlock.Text = "v " + Globals.InformationalVersionNumber;
            // The "yy" format yields the two-digit year of the current clock.
            this.CopyrightTextBlock.Text = string.Format(AppResources.CopyrightNotice, DateTime.Now.ToString("yy"));
            this.sendLogsCommand = new AsyncRelayCommand<bool>(ExecuteSendLogsCommand);
        }

        /// <summary>
        /// Subscribes this window to the send-logs start and complete messages, so the button state
        /// follows the upload.
        /// </summary>
        protected override void RegisterMessages()
        {
            Ioc.Messenger.Register<SendLogsStartMessage>(this, SendLogsStartMessageHandler);
            Ioc.Messenger.Register<SendLogsCompleteMessage>(this, SendLogsCompleteMessageHandler);
        }

        protected override Grid BaseLayoutRoot => LayoutRoot;

        protected override AnalyticsPage Page => AnalyticsPage.None;

        private void SendFeedbackLabelTextBlock_OnHighlightTextClick(object sender, RoutedEventArgs e)
        {
            try
            {
                string emailAddress = "mailto:feedback@vendor.example?subject=MeldaRix for Windows Feedback";
                AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Help(HelpOption.Feedback));
                // Starting a mailto target opens the default mail handler; if none can be started,
                // the resulting Win32Exception is shown in an ErrorDialog.
                System.Diagnostics.Process.Start(emailAddress);
            }
            catch (Win32Exception ex)
            {
                new ErrorDialog(ex.Message).Show();
            }
        }

        private void VisitSupportCenterLabelTextBlock_OnHighlightTextClick(object sender, RoutedEventArgs e)
        {
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Help(HelpOption.Support));
            Process.Start("http://www.vendor.example/support/");
        }

		private void PrivacyPolicyButton_OnClick(object sender, RoutedEventArgs e)
		{
			AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Help(HelpOption.PrivacyPolicy));
			Process.Start("https://www.vendor.example/legal/privacy-policy/");
		}

		private void EusaButton_OnClick(object sender, RoutedEventArgs e)
		{
			AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Help(HelpOption.UserAgreement));
			Process.Start("https://www.vendor.example/legal/end-user-agreement");
		}

        private void ThirdPartyButton_OnClick(object sender, RoutedEventArgs e)
        {
            // The notice file is read from the application's base directory, not the working
            // directory.
            string thirdPartyNoticeFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ThirdParty.txt");
            var notices = new StringBuilder(File.ReadAllText(thirdPartyNoticeFile));
            // A line of asterisks separates the file's text from the aggregated notices appended
            // after it.
            notices.Append("\n********************\n");
            notices.Append(ThirdPartyNotices.AggregateAll());

            AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Help(HelpOption.ThirdPartyNotice));
            WindowManager.Show(() => new TextDisplayWindow(notices.ToString()) { Name = "ThirdPartyNoticesWindow" }, true);
        }

		private void ViewKnowledgeCenterTextBlock_OnHighlightTextClick(object sender, RoutedEventArgs e)
		{
			AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Help(HelpOption.MeldaRixHelp));
			Process.Start("https://docs.vendor.example/desktop-app/windows/help");
		}

		private void SendLogsButton_OnClickButton_Click(object sender, RoutedEventArgs e)
        {
            // The dialog offers Submit and Cancel plus a database checkbox with an info tip;
            // Submit runs sendLogsCommand.
            MessageDialog pendingDialog = new MessageDialog(string.Format(AppResources.SendLogs_ConfirmationMessage, "MeldaRix", Globals.AppTitle))
            {
                HasOkButton = true,
                OkCommandText = AppResources.Action_Submit,
                OkCommand = sendLogsCommand,
                HasCancelButton = true,
                CancelCommandText = AppResources.Cancel,
                CheckboxNeeded = true,
                CheckBoxText = AppResources.Help_SendDatabase_Title,
                CheckboxInfoTipNeeded = true,
                InfoTipContent = AppResources.Help_SendDatabase_InfoTip,
            };
            pendingDialog.Show();
        }

        private async Task ExecuteSendLogsCommand(bool isSendDatabaseChecked)
        {
			string appVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString();

			AboutViewModel vm = Ioc.ViewModelService.About;
			// The About view model is loaded with the id and version before its SendLogs command
			// is used.
			vm.Load("APP_ID_PLACEHOLDER", appVersion);

			// The event, including whether database files were chosen, is sent before the upload
			// is awaited, so it is recorded whatever the upload's outcome.
			AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Help(
				HelpOption.SendLogs, 
				EventPropertyName.IncludeDBFiles,
				isSendDatabaseChecked));
			await vm.SendLogs.ExecuteAsync(isSendDatabaseChecked);
        }

        private void SendLogsStartMessageHandler(SendLogsStartMessage message)
        {
            // The message may arrive off the UI thread, so the button change is dispatched to it;
            // disabling the button stops a second upload from starting while one is running.
            DispatcherService.CheckBeginInvokeOnUI(() => SendLogsButton.IsEnabled = false);
        }

        private void SendLogsCompleteMessageHandler(SendLogsCompleteMessage message)
        {
            DispatcherService.CheckBeginInvokeOnUI(() => SendLogsButton.IsEnabled = true);
        }
    }
}
