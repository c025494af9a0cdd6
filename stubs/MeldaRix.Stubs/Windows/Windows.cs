// Stand-in for the product's Windows client basics (MeldaRix.Client.Windows), which are not in this repo.
using System;

namespace MeldaRix.Client.Windows
{
    /// <summary>
    /// Facts about the machine session the client runs in.
    /// </summary>
    public static class RuntimeEnvironment
    {
        private static readonly Lazy<bool> isXenApp = new Lazy<bool>(DetectXenApp);

        /// <summary>
        /// True when the client runs in a published-app session on a virtual delivery agent
        /// (an ICA session) rather than on the user's own desktop.
        /// </summary>
        public static bool IsXenApp => isXenApp.Value;

        private static bool DetectXenApp()
        {
            var sessionName = Environment.GetEnvironmentVariable("SESSIONNAME") ?? string.Empty;
            return sessionName.StartsWith("ICA", StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// The kind of machine the client runs on, as reported with the session's metadata.
    /// </summary>
    public enum EnvironmentType
    {
        [MeldaRix.Client.Core.Services.Analytics.Name("Desktop")]
        Desktop,

        [MeldaRix.Client.Core.Services.Analytics.Name("VDA")]
        Vda,
    }
}
