/*
 * Selects how much resolution a drop gets: none, simple or full.
 */
namespace MeldaRix.Client.Windows.Ui.Enums
{
    public enum DroppableResolutionMode
    {
        None,
        Simple,
        Full
    }
}
