/*
 * Subclass of LinkGenerationCompleteMessage adding no members; items defaults to null, so only the
 * URI is required.
 */
using System;
using System.Collections.Generic;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Messages;

namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class GetRequestLinkCompleteMessage : LinkGenerationCompleteMessage
    {
        public GetRequestLinkCompleteMessage(Uri uri, IEnumerable<Item> items = null) : base(uri, items)
        {
        }
    }
}
