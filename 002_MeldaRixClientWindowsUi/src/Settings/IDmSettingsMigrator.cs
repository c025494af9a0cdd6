/*
 * Declares migrating settings between two string-keyed dictionaries, deleting the old settings
 * directories, and listing the settings file paths.
 */
using System.Collections.Generic;

namespace MeldaRix.Client.Windows.Ui.Settings
{
    public interface IDmSettingsMigrator
    {
        void Migrate(IDictionary<string, object> dmSettings, IDictionary<string, object> cfWinSettings);

        void DeleteDmSettingsDirectories();

        string[] SettingsFilePaths { get; }
    }
}
