using System;
using System.Net;
using MeldaRix.Client.Windows.NetSparkle;

namespace ObdaVik.Helpers
{
    /// <summary>
    /// Wraps the NetSparkle updater so the update flow can be tested through an interface.
    /// </summary>
    public interface INetSparkle : IDisposable
    {
        void AddDownloadCompletedEventHandler(EventHandler<DownloadCompletedEventArgs> eventHandler);

        void AddDownloadProgressChangedEventHandler(EventHandler<DownloadProgressChangedEventArgs> eventHandler);

        void DownloadInstaller(NetSparkleAppCastItem latestVersion);

        /// <summary>
        /// Returns true when a newer item exists, and passes it out through latestVersion.
        /// </summary>
        bool IsUpdateRequired(out NetSparkleAppCastItem latestVersion);
    }
}
