/*
 * Runs a database vacuum through VacuumDatabasesViewModel, either in the background or in a
 * visible progress window when the user asks for it. One CancellationTokenSource is shared by the
 * vacuum call, the Cancel button and the Closing handler. The Closing handler blocks closing until
 * the view model reports VacuumDone. A close attempt made before then cancels the token instead.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Messages;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class VacuumDatabasesWindow : BaseWindow
    {
        /// <summary>
        /// A user-initiated vacuum that frees less than this amount sends no
        /// SpaceFreedNotificationMessage.
        /// </summary>
        private static readonly long MinBytesFreedForNotification = Bytes.FromKB(1);

        private readonly VacuumDatabasesViewModel vacuumDatabasesViewModel;
        private readonly CancellationTokenSource cancellationTokenSource;

        protected override Grid BaseLayoutRoot => LayoutRoot;
        protected override AnalyticsPage Page => AnalyticsPage.VacuumDatabase;

        public VacuumDatabasesWindow(VacuumDatabasesViewModel vacuumDatabasesViewModel)
        {
            Name = nameof(VacuumDatabasesWindow);
            InitializeComponent();
            DataContext = this.vacuumDatabasesViewModel = vacuumDatabasesViewModel;
            Closing += VacuumDatabasesDialog_Closing;

            cancellationTokenSource = new CancellationTokenSource();
        }

        /// <summary>
        /// Asks the view model whether a vacuum is needed before doing anything. It returns early
        /// when the answer is no, or when the token was cancelled during that check. Only a
        /// user-initiated run shows the window and may send a space-freed notification; otherwise
        /// the vacuum runs with no UI.
        /// </summary>
        public async Task VacuumDbIfNeededAsync(bool userInitiated)
        {
            bool valid = await vacuumDatabasesViewModel.ShouldVacuum(cancellationTokenSource.Token);
            if (!valid)
            {
                return;
            }

            if (cancellationTokenSource.IsCancellationRequested)
            {
                return;
            }

            if (userInitiated)
            {
                Ioc.ServiceLocator.GetInstance<Api.Client.Logging.ILogger>()
                    .Info("[VacuumDatabasesWindow] User initiated database vacuum");
                Show();
                long bytesFreed = await vacuumDatabasesViewModel.VacuumDatabases(cancellationTokenSource.Token);
                // This Close passes through the Closing handler, so the window only actually
                // closes once VacuumDone is true.
                Close();
                if (bytesFreed >= MinBytesFreedForNotification)
                {
                    Ioc.Messenger.Send(
                        new SpaceFreedNotificationMessage { BytesFreed = bytesFreed });
                }
            }
            else
            {
                await vacuumDatabasesViewModel.VacuumDatabases(cancellationTokenSource.Token);
            }
        }

        private void VacuumDatabasesDialog_Closing(object sender, CancelEventArgs e)
        {
            // The close is allowed exactly when VacuumDone is true; the first blocked attempt also
            // cancels the token, so the running vacuum can stop.
            e.Cancel = !vacuumDatabasesViewModel.VacuumDone;
            if (!vacuumDatabasesViewModel.VacuumDone && !cancellationTokenSource.IsCancellationRequested)
            {
                cancellationTokenSource.Cancel();
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Only signals cancellation; the window stays open until a later Close passes the
            // Closing handler.
            cancellationTokenSource.Cancel();
        }
    }
}
