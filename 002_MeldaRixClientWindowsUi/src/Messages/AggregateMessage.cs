/*
 * Mutable message with a type, a count and string-keyed arguments. MessageArguments supplies key
 * names, and the dictionary is created with each instance, so it is never null.
 */
using System.Collections.Generic;
using MeldaRix.Client.Windows.Ui.Services;

namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class AggregateMessage
    {
        public AggregateMessage()
        {
        }

        public static class MessageArguments
        {
            public const string FileName = "FileName";
            public const string MovedToRecovery = "MovedToRecovery";
        }

        public AggregateMessageType Type { get; set; }

        public int Count { get; set; }

        public Dictionary<string, object> MessageArgs { get; } = new Dictionary<string, object>();
    }
}
