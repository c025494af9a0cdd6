/*
 * Hides the update client behind a disposable interface: download event subscription, an update
 * check that yields the latest appcast item, and installer download.
 */
using MeldaRix.Client.Windows.NetSparkle;
using System;
using System.Net;

namespace ObdaVik.Helpers
{
    public interface INetSparkle : IDisposable
    {
        void AddDownloadProgressChangedEventHandler(EventHandler<DownloadProgressChangedEventArgs> eventHandler);
        void AddDownloadCompletedEventHandler(EventHandler<DownloadCompletedEventArgs> eventHandler);
        bool IsUpdateRequired(out NetSparkleAppCastItem latestVersion);
        void DownloadInstaller(NetSparkleAppCastItem latestVersion);
    }
}
