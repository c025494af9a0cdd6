/*
 * Fixes the boolean-to-value converter base to string results and adds nothing else.
 */
namespace MeldaRix.Client.Windows.Ui.Converters
{
    public class BooleanToStringConverter : BooleanToValueConverter<string>
    {
    }
}
