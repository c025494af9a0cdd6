/*
 * An empty Control subclass, so its whole look has to come from a style or template.
 */
using System.Windows.Controls;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    public class DownloadingOverlay : Control
    {
    }
}
