/*
 * Popup that counts down from 30 seconds and then runs OkCommand as if OK had been clicked. A
 * one-second DispatcherTimer started in the constructor lowers secondsLeft and redraws the text on
 * each tick. A manual OK click and the timeout take the same path: stop the timer, run the bound
 * command if one is set, and close.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Ui.Dialogs;
using System.Windows.Threading;

namespace MeldaRix.Client.Windows.Ui.Windows
{
	/// <summary>
	/// Interaction logic for LogoutPopup.xaml
	/// </summary>
	public partial class LogoutPopup : BaseWindow
	{

		/// <summary>
		/// Seconds shown at the start; each Tick lowers it by one, so the automatic OK comes about
		/// 30 seconds after construction.
		/// </summary>
		private int secondsLeft = 30;
		private DispatcherTimer timer;

		public LogoutPopup()
		{
			InitializeComponent();
			Name = "LogoutPopup";

			Loaded += LogoutPopup_Loaded;

			// Start countdown
			StartCountdown();
		}

        protected override AnalyticsPage Page => AnalyticsPage.None;
        protected override Grid BaseLayoutRoot => LayoutRoot;

		private void UpdateTimerText()
		{
			var full = AppResources.Action_LogoutPopup; 
			// The localized template is split at its {0} placeholder so the number can sit in its
			// own TextBlock; e.g. "Out in {0} s" gives prefix "Out in", number "30", suffix "s",
			// with +3 skipping the three characters of "{0}".
			var placeholderIndex = full.IndexOf("{0}");

			TimerPrefix.Text = full.Substring(0, placeholderIndex).TrimEnd();
			TimerNumber.Text = secondsLeft.ToString();
			TimerSuffix.Text = full.Substring(placeholderIndex + 3).TrimStart();
		}

		private void StartCountdown()
		{
			UpdateTimerText();

			timer = new DispatcherTimer
			{
				Interval = TimeSpan.FromSeconds(1)
			};
			timer.Tick += Timer_Tick;
			timer.Start();
		}

		private void Timer_Tick(object sender, EventArgs e)
		{
			secondsLeft--;
			UpdateTimerText();
			// Stops the timer first so no later tick can fire the automatic OK a second time.
			if (secondsLeft <= 0)
			{
				timer.Stop();
				// Automatically click OK
				OkButton_OnClick(OkButton, new RoutedEventArgs());

			}
		}

		private void LogoutPopup_Loaded(object sender, RoutedEventArgs e)
		{
			Activate();
			Topmost = true;  // important
			Topmost = false; // important
			Focus();   // important
		}

		/// <summary>
		/// A dependency property, so the command can be supplied by a XAML binding or by the code
		/// that creates the popup.
		/// </summary>
		public static readonly DependencyProperty OkCommandProperty =
			DependencyProperty.Register("OkCommand", typeof(ICommand), typeof(LogoutPopup));

		public ICommand OkCommand
		{
			get { return (ICommand)GetValue(OkCommandProperty); }
			set { SetValue(OkCommandProperty, value); }
		}

		private void OkButton_OnClick(object sender, RoutedEventArgs e)
		{
			timer.Stop();
			// With no command set, the popup still closes.
			OkCommand?.Execute(null);
			Close();
		}

	}
}
