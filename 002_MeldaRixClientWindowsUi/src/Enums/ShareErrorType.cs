/*
 * Outcomes of a share attempt. None is zero and means no error, and the later members count up
 * from 1.
 */
namespace MeldaRix.Client.Windows.Ui.Enums
{
    public enum ShareErrorType
    {
        None = 0,
        UnsupportedFileTypesForViewOnly,
        UnsupportedFileTypesForEdit,
        DeleteFailed,
        ModifyFailed,
        Unknown,
        APermanentShareAlreadyHasTheseItems,
        PermanentShareUpdation,
        Cancelled,
    }
}
