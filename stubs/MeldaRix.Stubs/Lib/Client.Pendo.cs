// Stand-in for the product's Pendo client (MeldaRix.Client.Pendo), which is not in this repo.
using System.Collections.Generic;
using System.Threading.Tasks;
using MeldaRix.Pendo.Client.Models;

namespace MeldaRix.Client.Pendo
{
    public interface IPendoClient
    {
        Task SendEvent(TrackEvent trackEvent);
    }

    /// <summary>
    /// Keeps the events it is given; it sends nothing over the network.
    /// </summary>
    public class PendoClient : IPendoClient
    {
        private readonly List<TrackEvent> sentEvents = new List<TrackEvent>();

        public IReadOnlyList<TrackEvent> SentEvents
        {
            get
            {
                lock (sentEvents)
                {
                    return sentEvents.ToArray();
                }
            }
        }

        public Task SendEvent(TrackEvent trackEvent)
        {
            if (trackEvent != null)
            {
                lock (sentEvents)
                {
                    sentEvents.Add(trackEvent);
                }
            }

            return Task.CompletedTask;
        }
    }
}
