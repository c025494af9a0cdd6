/*
 * Tracks whether beta features are enabled through separate admin and user settings. An event
 * fires when the admin setting turns them off.
 */
using System;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public interface IBetaFeaturesService
    {
        event EventHandler BetaFeaturesAdminSettingDisabled;

        bool IsBetaFeaturesEnabledByAdmin();

        Task ApplyUpdatedAdminSettingIfNeeded();

        bool IsBetaFeaturesEnabledByUser();

        void SaveUserSetting(bool enableBetaFeatures);
    }
}
