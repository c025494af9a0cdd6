// Stand-in for the product's shared client core library (MeldaRix.Client.Core.Exceptions), which is not in this repo.
#nullable enable
using System;

namespace MeldaRix.Client.Core.Exceptions
{
    /// <summary>An exception whose message may be shown to the user as it is.</summary>
    public class UserDisplayableException : Exception
    {
        public UserDisplayableException(string message)
            : base(message)
        {
        }

        public UserDisplayableException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}

namespace MeldaRix.Client.Core.Exceptions
{
    /// <summary>An action against the account failed; the cause is the inner exception.</summary>
    public class ActionExecuteException : UserDisplayableException
    {
        public ActionExecuteException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
