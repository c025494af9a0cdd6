/*
 * Forwards each INetSparkle call directly to one NetSparkle instance created from the
 * configuration in the constructor, so callers depend only on the interface. Handlers are attached
 * to the inner object's events, and no method removes them. Disposal follows the standard dispose
 * pattern and disposes the inner instance.
 */
using NetSparkle = MeldaRix.Client.Windows.NetSparkle.NetSparkle;
using MeldaRix.Client.Windows.NetSparkle;
using System;
using System.Net;

namespace ObdaVik.Helpers
{
    public class NetSparkleWrapper : INetSparkle
    {
        private readonly NetSparkle netSparkle;
        /// <summary>
        /// Makes repeated Dispose calls harmless: the inner instance is disposed at most once.
        /// </summary>
        private bool disposedValue;

        public NetSparkleWrapper(NetSparkleConfiguration config)
        {
            netSparkle = new NetSparkle(config);
        }


        public void AddDownloadProgressChangedEventHandler(EventHandler<DownloadProgressChangedEventArgs> eventHandler)
        {
            netSparkle.DownloadProgressChangedEvent += eventHandler;
        }

        public void AddDownloadCompletedEventHandler(EventHandler<DownloadCompletedEventArgs> eventHandler)
        {
            netSparkle.DownloadCompletedEvent += eventHandler;
        }

        public bool IsUpdateRequired(out NetSparkleAppCastItem latestVersion)
        {
            return netSparkle.IsUpdateRequired(out latestVersion);
        }

        public void DownloadInstaller(NetSparkleAppCastItem latestVersion)
        {
            netSparkle.DownloadInstaller(latestVersion);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                // With disposing false, as on a finalizer path, the managed inner instance is not
                // touched.
                if (disposing)
                {
                    netSparkle.Dispose();
                }
                disposedValue = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Prevents a finalizer declared in a derived class from running disposal a second
            // time.
            GC.SuppressFinalize(this);
        }

    }
}
