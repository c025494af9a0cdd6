// Stand-in for the product's shared client core library (MeldaRix.Client.Core.Messages), which is not in this repo.
#nullable enable
using System;

namespace MeldaRix.Client.Core.Messages
{
    /// <summary>A message that reports a finished operation.</summary>
    public interface IOperationMessage
    {
        MeldaRixOperation Operation { get; }
    }

    /// <summary>An error to show to the user.</summary>
    public class ErrorMessage
    {
        public ErrorMessage(Exception exception, string? action = null, string? details = null)
        {
            Exception = exception;
            Action = action ?? string.Empty;
            Details = details;
        }

        public Exception Exception { get; }

        /// <summary>The breadcrumb of the action that failed.</summary>
        public string Action { get; }

        public string? Details { get; }
    }

    /// <summary>Asks for a page to be opened in the browser.</summary>
    public class OpenInWebMessage
    {
        public OpenInWebMessage(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }

    /// <summary>A share or request link was made.</summary>
    public class LinkGenerationCompleteMessage
    {
        public LinkGenerationCompleteMessage(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; }
    }
}
