/*
 * A no-op version: both flags always read false, SaveUserSetting stores nothing, nothing is
 * polled, and the event is never raised.
 */
using System;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class BetaFeaturesServiceDisabled : IBetaFeaturesService
    {
        public event EventHandler BetaFeaturesAdminSettingDisabled;

        public Task ApplyUpdatedAdminSettingIfNeeded()
            => Task.CompletedTask;

        public bool IsBetaFeaturesEnabledByAdmin()
            => false;

        public bool IsBetaFeaturesEnabledByUser()
            => false;

        public void SaveUserSetting(bool enableBetaFeatures)
        { }
    }
}
