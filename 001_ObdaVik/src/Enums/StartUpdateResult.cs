/*
 * Outcome of asking the update service to start an update.
 */
namespace ObdaVik.Enums
{
    public enum StartUpdateResult
    {
        Started,
        UpdateInProgress,
        NoUpdateAvailable
    }
}
