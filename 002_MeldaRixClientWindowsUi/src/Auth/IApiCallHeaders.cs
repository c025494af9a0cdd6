/*
 * Takes any IQuery and returns a value of that same query type.
 */
using MeldaRix.Api.Client.Requests;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    public interface IApiCallHeaders
    {
        TQuery AddHeaders<TQuery>(TQuery query) where TQuery : IQuery;
    }
}
