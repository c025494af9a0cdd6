/*
 * Subclass of LinkGenerationCompleteMessage adding no members; here the items argument has no
 * default and must be passed.
 */
using System;
using System.Collections.Generic;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Messages;

namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class GetShareLinkCompleteMessage : LinkGenerationCompleteMessage
    {
        public GetShareLinkCompleteMessage(Uri uri, IEnumerable<Item> items) : base(uri, items)
        {
        }
    }
}
