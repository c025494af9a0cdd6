/*
 * A separator that can go into any ICommandBarElement collection, such as SubCommands.
 */
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class CommandSeparator : Separator, ICommandBarElement
    {
        
    }
}
