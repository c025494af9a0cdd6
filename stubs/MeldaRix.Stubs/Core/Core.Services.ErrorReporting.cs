// Stand-in for the product's shared client core library (MeldaRix.Client.Core.Services.ErrorReporting), which is not in this repo.
#nullable enable
using System;
using System.Collections.Generic;

namespace MeldaRix.Client.Core.Services.ErrorReporting
{
    /// <summary>Sends handled exceptions to the error reporting backend.</summary>
    public interface IErrorReportingService : IDisposable
    {
        int? NumExceptionsInDb { get; }

        void SetMetadata(KeyValuePair<string, string> metadata);

        void SetMetadata(string key, string value);

        void SetUsername(string username);

        void SetSubDomain(string subDomain);

        void HandledException(Exception exception, bool isFatal, Dictionary<string, string>? extraLogData = null);
    }

    /// <summary>Limits for error reporting.</summary>
    public class ErrorReportingOptions
    {
        /// <summary>Share of exceptions, in percent, that are sent.</summary>
        public int SamplingPercentage { get; set; } = 100;

        /// <summary>How many exceptions the local store keeps before it stops sending.</summary>
        public int MaxExceptionsInDb { get; set; } = 1000;

        /// <summary>Exception types that are never sent.</summary>
        public List<Type> BlackListedExceptions { get; set; } = new List<Type>();
    }
}
