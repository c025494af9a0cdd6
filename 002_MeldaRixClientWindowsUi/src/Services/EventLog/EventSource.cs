/*
 * A flag set of event-log sources in which values combine bitwise and each Description gives the
 * source name.
 */
#region

using System;
using System.ComponentModel;

#endregion

namespace MeldaRix.Client.Windows.Ui.Services.EventLog
{
    [Flags]
    public enum EventSource
    {
        None = 0,
        [Description("Application Error")] ApplicationError = 1,
        [Description(".NET Runtime")] DotNetRuntime = 2,
    }
}
