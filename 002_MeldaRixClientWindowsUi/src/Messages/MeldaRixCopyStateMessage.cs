/*
 * Mutable message bundling a destination folder, the items to copy and a copy state, all settable
 * after construction.
 */
using System.Collections.Generic;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class MeldaRixCopyStateMessage
    {
        public Folder DestinationFolder { get; set; }
        
        public IEnumerable<Item> ItemsToCopy { get; set; }

        public MeldaRixCopyState State { get; set; }
    }
}
