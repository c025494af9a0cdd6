// Stand-in for the Pendo analytics client models (MeldaRix.Pendo.Client.Models), which are not in this repo.
using System;
using System.Collections.Generic;

namespace MeldaRix.Pendo.Client.Models
{
    public class BrowserContext
    {
        public string UserAgent { get; set; }
    }

    public class TrackEvent
    {
        public string Type { get; set; } = "track";

        public string Name { get; set; }

        public string AccountId { get; set; }

        public string VisitorId { get; set; }

        public DateTimeOffset Timestamp { get; set; }

        public BrowserContext Context { get; set; }

        public Dictionary<string, object> Properties { get; set; } = new Dictionary<string, object>();
    }
}
