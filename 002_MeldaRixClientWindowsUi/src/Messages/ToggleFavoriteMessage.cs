using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.Messages
{
    /// <summary>
    /// Carries the item whose favorite state was toggled.
    /// </summary>
    public class ToggleFavoriteMessage
    {
        public Item Item { get; }

        public ToggleFavoriteMessage(Item item)
        {
            Item = item;
        }
    }
}
