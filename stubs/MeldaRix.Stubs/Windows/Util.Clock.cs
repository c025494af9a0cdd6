// Stand-in for the product's clock abstraction (MeldaRix.Client.Windows.Util.Clock), which is not in this repo.
using System;

namespace MeldaRix.Client.Windows.Util.Clock
{
    /// <summary>
    /// The current time, behind an interface so that it can be replaced.
    /// </summary>
    public interface IClock
    {
        DateTimeOffset UtcNow { get; }
    }

    /// <summary>
    /// The machine's clock.
    /// </summary>
    public class SystemClock : IClock
    {
        public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
    }
}
