namespace MeldaRix.Client.Windows.Ui.Enums
{
    /// <summary>
    /// Description of session events raised when the application is shutting down
    /// These events don't have to be treated in the WM_QUERYENDSESSION message
    /// </summary>
    public enum SessionEvents
    {
        // Raised when the application is shut down
        AppTerminate,
        // Raised when the user logs off
        Logoff,
        // Raised when the system is shut down
        Shutdown
    }
}
