// Stand-in for the product's shared client core library (MeldaRix.Client.RuntimeEnvironment), which is not in this repo.
#nullable enable
using System;

namespace MeldaRix.Client
{
    /// <summary>What kind of machine session the client runs in.</summary>
    public static class RuntimeEnvironment
    {
        /// <summary>
        /// Whether the client runs in a published Citrix session (XenApp / Virtual Apps), where
        /// several users share one machine: such sessions are named "ICA-...".
        /// </summary>
        public static bool IsXenApp
        {
            get
            {
                var sessionName = Environment.GetEnvironmentVariable("SESSIONNAME");
                return sessionName != null && sessionName.StartsWith("ICA", StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
