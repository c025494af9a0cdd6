// Stand-in for the product's shared client core library (MeldaRix.Client.Core.Messages), which is not in this repo.
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;

namespace MeldaRix.Client.Core.Messages
{
    /// <summary>A file request was sent for a folder.</summary>
    public class RequestFileCompleteMessage
    {
        public RequestFileCompleteMessage(MeldaRix.Api.Client.Models.Item folder, bool sentByEmail)
        {
            Folder = folder;
            SentByEmail = sentByEmail;
        }

        public MeldaRix.Api.Client.Models.Item Folder { get; }

        /// <summary>Whether the request went out as an e-mail from the service.</summary>
        public bool SentByEmail { get; }
    }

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

    /// <summary>A share or request link was made.</summary>
    public class LinkGenerationCompleteMessage
    {
        public LinkGenerationCompleteMessage(Uri uri, IEnumerable<MeldaRix.Api.Client.Models.Item>? items = null)
        {
            Uri = uri;
            Items = items?.ToList() ?? new List<MeldaRix.Api.Client.Models.Item>();
        }

        public Uri Uri { get; }

        /// <summary>The items the link covers.</summary>
        public IList<MeldaRix.Api.Client.Models.Item> Items { get; }
    }

    /// <summary>Tells the application whether the client's credentials for an address still work.</summary>
    public class CredentialStatusMessage
    {
        public CredentialStatusMessage(CredentialStatus status, Uri? resourceUri)
        {
            Status = status;
            ResourceUri = resourceUri;
        }

        public CredentialStatus Status { get; }

        public Uri? ResourceUri { get; }
    }

    public enum CredentialStatus
    {
        Valid,
        Failed,
    }

    /// <summary>The user asked to sign out.</summary>
    public class LogoutMessage
    {
    }
}
