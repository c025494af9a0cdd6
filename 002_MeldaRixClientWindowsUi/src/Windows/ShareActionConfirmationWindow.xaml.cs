/*
 * A confirmation window that callers can await. GetUserConfirmation shows the window without
 * making it modal and waits on a thread-pool thread for a manual-reset event. OnClosing signals
 * that event. The OK and Cancel buttons record the answer before closing, so any other way of
 * closing returns the last stored result, which starts as false.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class ShareActionConfirmationWindow
    {
        public static readonly DependencyProperty MessageProperty = DependencyProperty.Register(
            "Message", typeof(string), typeof(ShareActionConfirmationWindow), new PropertyMetadata(default(string)));

        /// <summary>
        /// Starts unsignalled. It is reset before each wait, so a signal from an earlier close does
        /// not end the next wait at once.
        /// </summary>
        private readonly EventWaitHandle dialogWaiter = new ManualResetEvent(false);
        private bool result;

        public ShareActionConfirmationWindow(string message)
        {
            InitializeComponent();

            this.Message = message;
        }

        protected override Grid BaseLayoutRoot => this.LayoutRoot;
        protected override AnalyticsPage Page => AnalyticsPage.None;
        public string Message
        {
            get { return (string)this.GetValue(MessageProperty); }
            set { this.SetValue(MessageProperty, value); }
        }

        public async Task<bool> GetUserConfirmation()
        {
            Show();

            dialogWaiter.Reset();
            // The blocking wait runs on the thread pool so the UI thread stays free to handle the
            // buttons.
            await Task.Run(() => dialogWaiter.WaitOne());

            return result;
        }

        protected override void OnClosing(CancelEventArgs e)
        {
            // Set is skipped when the handle is already closed or invalid.
            if (IsDialogWaiterValid())
            {
                dialogWaiter.Set();
            }
        }

        private void OkButton_OnClick(object sender, RoutedEventArgs e)
        {
            result = true;
            Close();
        }

        private void CancelButton_OnClick(object sender, RoutedEventArgs e)
        {
            result = false;
            Close();
        }

        private bool IsDialogWaiterValid()
        {
            return !dialogWaiter.SafeWaitHandle.IsClosed &&
                   !dialogWaiter.SafeWaitHandle.IsInvalid;
        }
    }
}
