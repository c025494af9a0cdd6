/*
 * Result of a package deployment, copied from the WinRT deployment result; ExtendedErrorCode holds
 * an Exception.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Services.OSIntegration.Abstraction
{
    public class PackageResult
    {
        public bool IsRegistered { get; set; }
        public string ErrorText { get; set; }
        public Exception ExtendedErrorCode { get; set; }
    }
}
