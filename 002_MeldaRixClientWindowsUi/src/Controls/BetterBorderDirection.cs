/*
 * Names the edge a border applies to, with Auto and None as extra choices.
 */
namespace MeldaRix.Client.Windows.Ui.Controls
{
	public enum BetterBorderDirection
		{
			Auto,
			Left,
			Top,
			Right,
			Bottom,
			None
		}
}
