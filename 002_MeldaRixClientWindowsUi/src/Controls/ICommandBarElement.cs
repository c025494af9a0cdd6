namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// An element that may stand in ButtonWithOptions.SubCommands: a menu button or a separator.
    /// </summary>
    public interface ICommandBarElement
    {
    }
}
