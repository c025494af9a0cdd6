/*
 * The visual states of a button under the pointer and when it is pressed.
 */
namespace MeldaRix.Client.Windows.Ui.Enums
{
    public enum ButtonSate
    {
        Normal,
        HoverOver,
        HoverOff,
        Pressed
    }
}
