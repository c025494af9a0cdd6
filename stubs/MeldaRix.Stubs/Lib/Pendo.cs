// Stand-in for the Pendo analytics client (MeldaRix.Pendo.Client.Models), which is not in this repo.
using System;

namespace MeldaRix.Pendo.Client.Models
{
    public class TrackEvent
    {
    }

    public class BrowserContext
    {
    }
}
