/*
 * Starts an update for a client session and raises events for integer download progress and
 * install completion; disposable.
 */
using System;
using ObdaVik.Enums;

namespace ObdaVik.Services
{
    public interface IUpdateService : IDisposable
    {
        event EventHandler<int> DownloadProgressChangedEvent;

        event EventHandler<InstallCompleteEventArgs> InstallCompleteEvent;

        StartUpdateResult StartUpdate(Version canaryVersion, uint clientSessionId);
    }
}
