/*
 * Carries the Item whose favorite toggle failed, fixed at construction.
 */
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class ToggleFavoriteFailedMessage
    {
        public Item Item { get; }

        public ToggleFavoriteFailedMessage(Item item)
        {
            Item = item;
        }
    }
}
