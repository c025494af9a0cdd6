/*
 * Event-argument carriers for the unified share sub-controls. They describe items added to a share
 * with their parent folder, add-more actions and send type, the outcome of a send, and the items
 * removed from a share.
 */
using System;
using System.Collections.Generic;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Enums;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    public class ItemsShareChangedEventArgs : EventArgs
    {
        public IList<Item> NewItems { get; set; }
        public Folder ParentFolder { get; set; }
        public IAddMoreItemsActions AddMoreItemsActions { get; set; }
        public SendType SendType { get; set; }
    }

    public class SendCompletedEventArgs : EventArgs
    {
        public bool SendFailed { get; set; }
        public bool IsViewOnlyUnsupportedException { get; set; }
    }

    public class ItemsDeletedEventArgs : EventArgs
    {
        public IList<Item> RemovedItems { get; set; }
    }
}
