/*
 * Returns the process command-line arguments, with the program name first, through
 * IEnvironmentWrapper.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class EnvironmentWrapper : IEnvironmentWrapper
    {
        public string[] GetCommandLineArgs()
        {
            return Environment.GetCommandLineArgs();
        }
    }
}
