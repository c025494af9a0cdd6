/*
 * Declares getting a box Folder from the app and identity services, and getting its expiration in
 * days.
 */
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified {
    public interface IBoxActions {
        Folder GetBox(IAppService appService, IIdentityService identityService);

        int GetBoxExpirationDays(IIdentityService identityService);
    }
}
