/*
 * Sends exceptions to remote reporting, marked fatal or not, with optional extra data. Metadata
 * and a username attach context, and Dispose releases the service.
 */
using System;
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public interface IRemoteReportingService : IDisposable
    {
        void SetMetadata(KeyValuePair<string, string> metadata);

        void SetMetadata(string key, string value);

        void SetUsername(string username);

        void Send(Exception exception, bool isFatal, Dictionary<string, string> extraLogData = null);
    }
}
