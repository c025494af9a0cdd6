// Stand-in for the product's analytics services (MeldaRix.Client.Services.Analytics), which is not in this repo.
using System;

namespace MeldaRix.Client.Services.Analytics
{
    public interface IAnalyticsEvents
    {
    }

    public interface IShareProperties
    {
    }
}
