/*
 * Implements the analytics service with no effect: every method returns at once, so callers can
 * use analytics while nothing is tracked.
 */
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services.Analytics;
using MeldaRix.Client.Sync.AppModel;
using MeldaRix.Pendo.Client.Models;

namespace MeldaRix.Client.Windows.Ui.Services.Analytics
{
    public class PendoAnalyticsServiceStub : IAnalyticsService
    {
        public PendoAnalyticsServiceStub()
        {
        }

        /// <summary>
        /// Each read builds a new AnalyticsEventsStub, so two reads never share an instance.
        /// </summary>
        public IAnalyticsEvents Events { get { return new AnalyticsEventsStub(); } }

        public void SendTrackEvent(TrackEvent @event)
        {
            return;
        }

        public void SetPendoEventSystemProperty(EventPropertyName eventPropertyName, string value)
        {
            return;
        }

        public void NewSession(ILocalUser localUser, ConnectionMode connectionMode)
        {
            return;
        }
    }
}
