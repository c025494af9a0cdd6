using MeldaRix.Api.Client.Requests;
using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    /// <summary>
    /// Adds the headers every API call of the app carries: the tool name and version, the device
    /// id and the id of the request being reported, so server logs can be matched with the app's.
    /// </summary>
    public class ApiCallHeaders : IApiCallHeaders
    {
        public const string ToolName = "SFWindows";
        private const string ToolHeader = "X-SFAPI-Tool";
        private const string ToolVersionHeader = "X-SFAPI-ToolVersion";
        private const string RequestIdHeader = "X-CFWIN-RequestId";

        private readonly IReportingService reportingService;

        public ApiCallHeaders(IReportingService reportingService)
        {
            this.reportingService = reportingService;
        }

        public TQuery AddHeaders<TQuery>(TQuery query) where TQuery : IQuery
        {
            if (query == null)
            {
                return query;
            }

            AddHeaderIfMissing(query, ToolHeader, ToolName);
            AddHeaderIfMissing(query, ToolVersionHeader, Globals.ToolVersion);
            AddHeaderIfMissing(query, Globals.EnsDeviceIdHeaderName, MeldaRix.Client.Windows.Cbfs.Globals.EnsDeviceId);
            // The request id is read per call, so each call carries the id pushed for the operation
            // that runs it.
            AddHeaderIfMissing(query, RequestIdHeader, this.reportingService.RequestId);
            return query;
        }

        /// <summary>
        /// A header the caller already set is kept, and a blank value is not sent at all.
        /// </summary>
        private static void AddHeaderIfMissing(IQuery query, string name, string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            if (query is QueryBase queryBase && queryBase.Headers.ContainsKey(name))
            {
                return;
            }

            query.AddHeader(name, value);
        }
    }
}
