using System;
using System.Linq;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth;

namespace MeldaRix.Client.Windows.Ui.Auth
{
    /// <summary>
    /// Provides the MeldaRix credentials from the command line arguments.
    /// </summary>
    public class MeldaRixCredentialsProvider : IMeldaRixCredentialsProvider
    {
        // The key for the command line argument that holds the MeldaRix credentials.
        private const string CommandLineArgKey = "meldarixcredentials";

        /// <inheritdoc/>
        public bool TryGetCredentials(out MeldaRixCredentials meldaRixCredentials)
        {
            meldaRixCredentials = null;
            // Prefix match: any argument starting with the key is taken, and only the first such
            // argument is used.
            var meldaRixCredentialsArg = Environment.GetCommandLineArgs().FirstOrDefault(arg => arg.StartsWith(CommandLineArgKey));
            if (meldaRixCredentialsArg == null)
            {
                return false;
            }

            // Skips the key plus one separator character; an argument that is exactly the key
            // throws ArgumentOutOfRangeException.
            var values = meldaRixCredentialsArg.Substring(CommandLineArgKey.Length + 1).Split(';');
            // Exactly four ';'-separated fields are required, so a value containing ';' is
            // rejected.
            if (values.Length != 4)
            {
                return false;
            }

            meldaRixCredentials = new MeldaRixCredentials(values[0], values[1], values[2], values[3]);
            return true;
        }
    }
}
