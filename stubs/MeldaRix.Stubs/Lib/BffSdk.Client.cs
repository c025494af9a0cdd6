// Stand-in for the product's desktop BFF SDK client settings (MeldaRixDesktopBffSDK.Client), which are not in this repo.
using System.Collections.Generic;

namespace MeldaRixDesktopBffSDK.Client
{
    /// <summary>
    /// What an API object reads from its settings.
    /// </summary>
    public interface IReadableConfiguration
    {
        string BasePath { get; }

        string AccessToken { get; }

        IDictionary<string, string> DefaultHeaders { get; }
    }

    /// <summary>
    /// Base path, bearer token and headers sent with every call of one API object.
    /// </summary>
    public class Configuration : IReadableConfiguration
    {
        public string BasePath { get; set; } = "";

        public string AccessToken { get; set; }

        public IDictionary<string, string> DefaultHeaders { get; } = new Dictionary<string, string>();
    }
}
