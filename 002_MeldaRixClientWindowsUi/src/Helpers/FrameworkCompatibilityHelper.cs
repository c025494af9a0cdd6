/*
 * Checks whether the runtime supports ValueTuple by testing an (int, string) tuple through
 * FrameworkCompatibility and logs the outcome; any exception counts as incompatible, and the
 * logger may be null.
 */
using System;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Models.Compatibility;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    static class FrameworkCompatibilityHelper
    {
        public static bool IsCompatible(ILogger logger)
        {
            try
            {
                var isValueTypeSupported = FrameworkCompatibility.IsValueTupleType<(int, string)>();

                logger?.Debug($"Framework is compatible? {isValueTypeSupported}");

                return isValueTypeSupported;
            }
            catch (Exception ex)
            {
                logger?.Error(ex, "Framework compatibility test failed");
                return false;
            }
        }
    }
}
