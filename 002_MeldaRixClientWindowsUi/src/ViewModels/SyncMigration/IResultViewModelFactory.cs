/*
 * Declares two overloads that build a ResultViewModel from a result, an icon name, a message and a
 * primary button's text and action. The second overload also takes a secondary button's text and
 * action.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.ViewModels.SyncMigration
{
    public interface IResultViewModelFactory
    {
        ResultViewModel GetViewModel(MigrationResult migrationResult, string iconName, string message, string primaryButtonText, Action primaryButtonAction);

        ResultViewModel GetViewModel(
            MigrationResult migrationResult,
            string iconName,
            string message,
            string primaryButtonText,
            Action primaryButtonAction,
            string secondaryButtonText,
            Action secondaryButtonAction);
    }
}
