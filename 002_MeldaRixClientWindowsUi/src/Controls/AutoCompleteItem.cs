/*
 * A display text paired with an arbitrary value, shown by its Text.
 */
namespace MeldaRix.Client.Windows.Ui.Controls
{
	public class AutoCompleteItem
	{
		public string Text { get; set; }

		public object Value { get; set; }

		public override string ToString()
		{
			return Text;
		}
	}
}
