// Stand-in for the product's API wrapper (MeldaRix.Client.ApiWrapper), which is not in this repo.
using System;

namespace MeldaRix.Client.ApiWrapper
{
    public interface ISfWindowsMeldaRixClient
    {
    }
}
