/*
 * Classifies a selection as files, folders or a mix, and each value carries an analytics Name
 * attribute.
 */
using MeldaRix.Client.Core.Services.Analytics;

namespace MeldaRix.Client.Windows.Ui.ContextMenu.Actions
{
    public enum ItemsSelectionType
    {
        [Name("Files")] Files,
        [Name("Folders")] Folders,
        [Name("Mix")] Mix
    }
}
