// Stand-in for the product's view-model services (MeldaRix.Client.ViewModels.Services), which is not in this repo.
using System;

namespace MeldaRix.Client.ViewModels.Services
{
    public interface IContactService
    {
    }

    public interface INoteProvider
    {
    }
}
