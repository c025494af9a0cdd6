/*
 * How the app exited: after an observed crash, after an unobserved crash, or normally.
 */
namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    public enum AppExitType
    {
        UnobservedCrash,
        ObservedCrash,
        Normal
    }
}
