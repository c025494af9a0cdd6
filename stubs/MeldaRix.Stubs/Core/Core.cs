// Stand-in for the product's shared client core library (MeldaRix.Client.Core), which is not in this repo.
#nullable enable
using System;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Core
{
    /// <summary>Argument checks.</summary>
    public static class Constraint
    {
        /// <summary>The value itself; throws <see cref="ArgumentNullException"/> when it is null.</summary>
        public static T NotNull<T>(T? value, string name)
            where T : class
        {
            return value ?? throw new ArgumentNullException(name);
        }
    }

    public static class ConstraintExtensions
    {
        /// <summary>The value itself; throws <see cref="ArgumentNullException"/> when it is null.</summary>
        public static T NotNull<T>(this T? value, string name)
            where T : class
        {
            return Constraint.NotNull(value, name);
        }
    }

    /// <summary>The application's OAuth client settings.</summary>
    public class AppConfig
    {
        public string AppName { get; set; } = string.Empty;

        public string OAuthClientId { get; set; } = string.Empty;

        public string OAuthClientSecret { get; set; } = string.Empty;

        /// <summary>Whether the expiration chosen for a file box share is kept as the user's default.</summary>
        public static bool SaveFileBoxExpirationOptions { get; set; }
    }

    /// <summary>
    /// Base of the named breadcrumbs left in the reporting log. Each derived type holds static
    /// instances made with <see cref="Create{T}"/>.
    /// </summary>
    public abstract class BreadcrumbBase
    {
        /// <summary>Format of a breadcrumb name: "{base}.{action}".</summary>
        protected const string BreadcrumbFormat = "{0}.{1}";

        public string Breadcrumb { get; private set; } = string.Empty;

        protected static T Create<T>(string breadcrumb) where T : BreadcrumbBase, new()
        {
            return new T { Breadcrumb = breadcrumb };
        }

        public override string ToString()
        {
            return Breadcrumb;
        }

        /// <summary>The failure of the action this breadcrumb names, wrapping the exception that caused it.</summary>
        public Exception ToException(Exception innerException)
        {
            return new Exceptions.ActionExecuteException(Breadcrumb, innerException);
        }
    }

    /// <summary>Breadcrumbs for item actions.</summary>
    public class ItemBreadcrumb : BreadcrumbBase
    {
        private const string Base = "ItemVM";

        public static readonly ItemBreadcrumb ViewVersions = Create<ItemBreadcrumb>(string.Format(BreadcrumbFormat, Base, nameof(ViewVersions)));

        public static readonly ItemBreadcrumb WorkflowStart = Create<ItemBreadcrumb>(string.Format(BreadcrumbFormat, Base, nameof(WorkflowStart)));
    }

    /// <summary>Breadcrumbs for folder actions.</summary>
    public class FolderBreadcrumb : BreadcrumbBase
    {
        private const string Base = "FolderVM";

        public static readonly FolderBreadcrumb Load = Create<FolderBreadcrumb>(string.Format(BreadcrumbFormat, Base, nameof(Load)));
    }

    /// <summary>Breadcrumbs for the share screens.</summary>
    public class ShareBaseBreadcrumb : BreadcrumbBase
    {
        private const string Base = "ShareVM";

        public static readonly ShareBaseBreadcrumb FilterContacts = Create<ShareBaseBreadcrumb>(string.Format(BreadcrumbFormat, Base, nameof(FilterContacts)));
    }

    /// <summary>Breadcrumbs for sending items.</summary>
    public class SendItemsBreadcrumb : BreadcrumbBase
    {
        private const string Base = "SendItems";

        public static readonly SendItemsBreadcrumb ViaMeldaRix = Create<SendItemsBreadcrumb>(string.Format(BreadcrumbFormat, Base, nameof(ViaMeldaRix)));

        public static readonly SendItemsBreadcrumb EncryptedEmail = Create<SendItemsBreadcrumb>(string.Format(BreadcrumbFormat, Base, nameof(EncryptedEmail)));
    }

    /// <summary>Breadcrumbs for requesting items.</summary>
    public class RequestItemsBreadcrumb : BreadcrumbBase
    {
        private const string Base = "RequestItems";

        public static readonly RequestItemsBreadcrumb ViaMeldaRix = Create<RequestItemsBreadcrumb>(string.Format(BreadcrumbFormat, Base, nameof(ViaMeldaRix)));
    }

    /// <summary>Helpers over item addresses.</summary>
    public static class CoreUtils
    {
        /// <summary>The provider of the account's own storage.</summary>
        public const string MeldaRixProvider = "sf";

        /// <summary>
        /// The storage provider named by the first path segment of an item address
        /// (e.g. "sf" in https://host/sf/v3/Items(id)); the account's own provider when the
        /// address names none.
        /// </summary>
        public static string GetProvider(Uri? url)
        {
            if (url == null || !url.IsAbsoluteUri)
            {
                return MeldaRixProvider;
            }

            var segments = url.AbsolutePath.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return segments.Length > 1 && segments[1].StartsWith("v", StringComparison.OrdinalIgnoreCase)
                ? segments[0].ToLowerInvariant()
                : MeldaRixProvider;
        }

        /// <summary>Whether the address belongs to a connector rather than the account's own storage.</summary>
        public static bool IsConnectorItem(Uri? url)
        {
            return !IsMeldaRixProvider(url);
        }

        public static bool IsMeldaRixProvider(Uri? url)
        {
            return GetProvider(url) == MeldaRixProvider;
        }

        /// <summary>The storage provider of an item, read from its address.</summary>
        public static string GetProvider(MeldaRix.Api.Client.Models.Item? item)
        {
            return GetProvider(item?.url);
        }

        /// <summary>Whether the item lives in a connector rather than the account's own storage.</summary>
        public static bool IsConnectorItem(MeldaRix.Api.Client.Models.Item? item)
        {
            return item != null && IsConnectorItem(item.url);
        }

        public static bool IsMeldaRixProvider(MeldaRix.Api.Client.Models.Item? item)
        {
            return item != null && IsMeldaRixProvider(item.url);
        }

        /// <summary>
        /// Whether the file is checked out (locked) by the signed-in user; null when it is not
        /// known (no file or no user).
        /// </summary>
        public static bool? IsCheckedOutByCurrentUser(MeldaRix.Api.Client.Models.File? file, MeldaRix.Api.Client.IMeldaRixClient? client, MeldaRix.Api.Client.Models.User? currentUser)
        {
            if (file == null || currentUser == null)
            {
                return null;
            }

            var lockedBy = file.FileLockInfo?.LockedBy ?? file.LockedBy;
            if (lockedBy == null)
            {
                return false;
            }

            if (!string.IsNullOrEmpty(lockedBy.Id) && !string.IsNullOrEmpty(currentUser.Id))
            {
                return string.Equals(lockedBy.Id, currentUser.Id, StringComparison.OrdinalIgnoreCase);
            }

            return !string.IsNullOrEmpty(lockedBy.Email) && string.Equals(lockedBy.Email, currentUser.Email, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The message that tells the application whether the client's credentials for an address still work.</summary>
        public static MeldaRix.Client.Core.Messages.CredentialStatusMessage CreateCredentialStatusMessage(
            MeldaRix.Api.Client.IMeldaRixClient client,
            MeldaRix.Api.Client.Models.User user,
            Uri? resourceUri,
            MeldaRix.Client.Core.Messages.CredentialStatus status,
            Exception? exception)
        {
            return new MeldaRix.Client.Core.Messages.CredentialStatusMessage(status, resourceUri);
        }
    }

    /// <summary>Operations reported through <see cref="Messages.IOperationMessage"/>.</summary>
    public enum MeldaRixOperation
    {
        CheckOut,
        CheckIn,
        DiscardCheckOut,
        EditNote
    }

    /// <summary>
    /// Runs an action after a delay. With restart set, each call to <see cref="Run"/> cancels the
    /// pending run and starts the delay again, so only the last call runs.
    /// </summary>
    public class DelayedTask
    {
        private readonly Func<Task> action;
        private readonly int delayMilliseconds;
        private readonly bool restart;
        private readonly IUIDispatcherService dispatcherService;
        private readonly object sync = new object();
        private CancellationTokenSource? pending;

        public DelayedTask(Func<Task> action, int delayMilliseconds, bool restart, IUIDispatcherService dispatcherService)
        {
            this.action = action ?? throw new ArgumentNullException(nameof(action));
            this.delayMilliseconds = delayMilliseconds;
            this.restart = restart;
            this.dispatcherService = dispatcherService;
        }

        public DelayedTask(Action action, int delayMilliseconds, bool restart, IUIDispatcherService dispatcherService)
            : this(ToFunc(action), delayMilliseconds, restart, dispatcherService)
        {
        }

        /// <summary>Starts the delay; the action then runs on the UI thread.</summary>
        public void Run()
        {
            CancellationTokenSource cts;
            lock (sync)
            {
                if (pending != null)
                {
                    if (!restart)
                    {
                        return;
                    }

                    pending.Cancel();
                }

                cts = new CancellationTokenSource();
                pending = cts;
            }

            Task.Delay(delayMilliseconds, cts.Token).ContinueWith(t =>
            {
                lock (sync)
                {
                    if (pending == cts)
                    {
                        pending = null;
                    }
                }

                if (t.IsCanceled)
                {
                    return;
                }

                if (dispatcherService != null && dispatcherService.IsInitialized())
                {
                    dispatcherService.CheckBeginInvokeOnUI(() => action());
                }
                else
                {
                    action();
                }
            }, TaskScheduler.Default);
        }

        /// <summary>Cancels a pending run.</summary>
        public void CancelExisting()
        {
            lock (sync)
            {
                pending?.Cancel();
                pending = null;
            }
        }

        private static Func<Task> ToFunc(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException(nameof(action));
            }

            return () =>
            {
                action();
                return Task.CompletedTask;
            };
        }
    }

    /// <summary>The client capabilities the application announces for one storage provider.</summary>
    public class ProviderCapabilities
    {
        public ProviderCapabilities(string provider, params MeldaRix.Api.Client.ClientCapability[] capabilities)
        {
            Provider = provider ?? throw new ArgumentNullException(nameof(provider));
            Capabilities = new System.Collections.Generic.List<MeldaRix.Api.Client.ClientCapability>(capabilities ?? new MeldaRix.Api.Client.ClientCapability[0]);
        }

        public string Provider { get; }

        public System.Collections.Generic.List<MeldaRix.Api.Client.ClientCapability> Capabilities { get; }
    }
}

namespace MeldaRix.Client.Core.AppModel
{
    /// <summary>The file entity the client reads from the API in place of the SDK's file.</summary>
    public class AppFile : MeldaRix.Api.Client.Models.File
    {
    }
}
