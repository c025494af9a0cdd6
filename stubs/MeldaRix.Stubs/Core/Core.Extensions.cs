// Stand-in for the product's shared client core library (MeldaRix.Client.Core.Extensions), which is not in this repo.
#nullable enable
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Path = System.IO.Path;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;

namespace MeldaRix.Client.Core.Extensions
{
    /// <summary>Fire-and-forget and waiting helpers for tasks.</summary>
    public static partial class TaskExtensions
    {
        /// <summary>The service that receives failures of tasks let run without awaiting; set at start-up.</summary>
        public static IReportingService? ReportingService { get; set; }

        /// <summary>
        /// Lets a task run on without awaiting it; a failure is passed to the given reporting
        /// service (or to <see cref="ReportingService"/> when none is given) as a handled, non-fatal exception.
        /// </summary>
        public static void Forget(this Task task, IReportingService? reportingService)
        {
            task.ContinueWith(t =>
            {
                var exception = t.Exception?.GetBaseException();
                if (exception != null)
                {
                    (reportingService ?? ReportingService)?.HandledException(exception, false);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// Waits for the task at most the given time: the result is the task itself when it ended
        /// in time, or the timer's task otherwise.
        /// </summary>
        public static Task<Task> WaitUntil(this Task task, TimeSpan timeout)
        {
            return Task.WhenAny(task, Task.Delay(timeout));
        }

        /// <summary>A task that completes when the given one ends, whatever its outcome.</summary>
        public static Task ContinueAsync(this Task task)
        {
            return task.ContinueWith(t => { }, TaskScheduler.Default);
        }
    }

    /// <summary>Collection helpers.</summary>
    public static class LinqExtensions
    {
        public static bool IsNullOrEmpty(this string? value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrEmpty(this IEnumerable? source)
        {
            if (source == null)
            {
                return true;
            }

            var enumerator = source.GetEnumerator();
            try
            {
                return !enumerator.MoveNext();
            }
            finally
            {
                (enumerator as IDisposable)?.Dispose();
            }
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T>? source)
        {
            return source == null || !source.Any();
        }

        public static bool IsEmpty<T>(this IEnumerable<T> source)
        {
            return !source.Any();
        }

        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T>? items)
        {
            if (items == null)
            {
                return;
            }

            foreach (var item in items.ToList())
            {
                collection.Add(item);
            }
        }

        /// <summary>A copy of the sequence as it is now, safe from later changes of the source.</summary>
        public static IList<T> Snapshot<T>(this IEnumerable<T>? source)
        {
            return source == null ? new List<T>() : new List<T>(source);
        }

        /// <summary>Makes the collection hold exactly the source's items, in the source's order.</summary>
        public static void SyncWith<T>(this IList<T> collection, IEnumerable<T>? source)
        {
            collection.SyncWith(source, EqualityComparer<T>.Default.Equals);
        }

        /// <summary>
        /// Makes the collection hold exactly the source's items, in the source's order; items that
        /// <paramref name="equals"/> finds equal are kept in place.
        /// </summary>
        public static void SyncWith<T>(this IList<T> collection, IEnumerable<T>? source, Func<T, T, bool> equals)
        {
            var items = source?.ToList() ?? new List<T>();
            var comparer = new DelegateEqualityComparer<T>(equals);

            for (var i = collection.Count - 1; i >= 0; i--)
            {
                if (!items.Contains(collection[i], comparer))
                {
                    collection.RemoveAt(i);
                }
            }

            for (var i = 0; i < items.Count; i++)
            {
                if (i < collection.Count && comparer.Equals(collection[i], items[i]))
                {
                    continue;
                }

                var existing = -1;
                for (var j = i + 1; j < collection.Count; j++)
                {
                    if (comparer.Equals(collection[j], items[i]))
                    {
                        existing = j;
                        break;
                    }
                }

                if (existing >= 0)
                {
                    collection.RemoveAt(existing);
                }

                collection.Insert(i, items[i]);
            }

            while (collection.Count > items.Count)
            {
                collection.RemoveAt(collection.Count - 1);
            }
        }

        /// <summary>Adds every item of a non-generic sequence (for instance Enum.GetValues) to the list.</summary>
        public static void AddRange(this IList list, IEnumerable? items)
        {
            if (items == null)
            {
                return;
            }

            foreach (var item in items.Cast<object>().ToList())
            {
                list.Add(item);
            }
        }

        /// <summary>Removes each of the given items once.</summary>
        public static void RemoveRange<T>(this ICollection<T> collection, IEnumerable<T>? items)
        {
            if (items == null)
            {
                return;
            }

            foreach (var item in items.ToList())
            {
                collection.Remove(item);
            }
        }

        /// <summary>Removes the items that match; returns how many were removed.</summary>
        public static int Remove<T>(this IList<T> collection, Func<T, bool> match)
        {
            return collection.RemoveAll(item => match(item));
        }

        /// <summary>Removes the items that match; returns how many were removed.</summary>
        public static int RemoveAll<T>(this IList<T> collection, Predicate<T> match)
        {
            var removed = 0;
            for (var i = collection.Count - 1; i >= 0; i--)
            {
                if (match(collection[i]))
                {
                    collection.RemoveAt(i);
                    removed++;
                }
            }

            return removed;
        }

        /// <summary>The index of the first item that matches, or -1.</summary>
        public static int FindIndex<T>(this IList<T> collection, Predicate<T> match)
        {
            for (var i = 0; i < collection.Count; i++)
            {
                if (match(collection[i]))
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>Adds the pair unless the key is already there.</summary>
        public static bool TryAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key))
            {
                return false;
            }

            dictionary.Add(key, value);
            return true;
        }
    }

    /// <summary>Classifies exceptions.</summary>
    public static class ExceptionExtensions
    {
        /// <summary>Whether the failure is a cancellation, which is not shown to the user.</summary>
        public static bool IsIgnorableException(this Exception exception)
        {
            return Flatten(exception).Any(e => e is OperationCanceledException);
        }

        /// <summary>Whether the failure comes from the network (no connection, name or socket failure, timeout).</summary>
        public static bool IsConnectionError(this Exception exception)
        {
            return Flatten(exception).Any(e =>
                e is SocketException ||
                e is HttpRequestException ||
                e is TimeoutException ||
                (e is WebException web && web.Status != WebExceptionStatus.ProtocolError && web.Status != WebExceptionStatus.Success));
        }

        /// <summary>The exception itself or the first inner exception of the given type; null if none.</summary>
        public static T? GetExceptionIfOfType<T>(this Exception exception)
            where T : Exception
        {
            return Flatten(exception).OfType<T>().FirstOrDefault();
        }

        private static IEnumerable<Exception> Flatten(Exception? exception)
        {
            while (exception != null)
            {
                yield return exception;

                if (exception is AggregateException aggregate)
                {
                    foreach (var inner in aggregate.InnerExceptions.SelectMany(Flatten))
                    {
                        yield return inner;
                    }

                    yield break;
                }

                exception = exception.InnerException;
            }
        }
    }

    /// <summary>Helpers over API items and their addresses.</summary>
    public static class ItemExtensions
    {
        /// <summary>Whether the object lives in a connector rather than the account's own storage.</summary>
        public static bool IsConnectorItem(this ODataObject item)
        {
            return item != null && CoreUtils.IsConnectorItem(item.url);
        }

        /// <summary>Whether the object lives in the account's own storage.</summary>
        public static bool IsMeldaRixProvider(this ODataObject item)
        {
            return item != null && CoreUtils.IsMeldaRixProvider(item.url);
        }

        /// <summary>Whether the address belongs to the account's own storage.</summary>
        public static bool IsMeldaRixProvider(this Uri? uri)
        {
            return uri != null && CoreUtils.IsMeldaRixProvider(uri);
        }

    }

    /// <summary>Helpers over addresses and paths.</summary>
    public static class UriExtensions
    {
        /// <summary>The same address on another host (the path, query and fragment are kept).</summary>
        public static Uri ReplaceHost(this Uri uri, string? host)
        {
            if (uri == null || string.IsNullOrEmpty(host) || !uri.IsAbsoluteUri)
            {
                return uri!;
            }

            return new UriBuilder(uri) { Host = host }.Uri;
        }

        /// <summary>
        /// The drive path of a semantic path: the leading root segment ("/Root" or similar) is
        /// dropped, and an empty path is the drive's root.
        /// </summary>
        public static MeldaRix.Client.Windows.Models.Types.InternalPath GetInternalPath(this string? semanticPath)
        {
            if (string.IsNullOrEmpty(semanticPath))
            {
                return MeldaRix.Client.Windows.Models.Types.InternalPath.Root;
            }

            var segments = semanticPath!.Replace('\\', '/').Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            return segments.Length <= 1
                ? MeldaRix.Client.Windows.Models.Types.InternalPath.Root
                : new MeldaRix.Client.Windows.Models.Types.InternalPath(string.Join("\\", segments.Skip(1)));
        }
    }

    /// <summary>Compares by a given function; no hash grouping, so only for linear searches.</summary>
    internal sealed class DelegateEqualityComparer<T> : IEqualityComparer<T>
    {
        private readonly Func<T, T, bool> equals;

        public DelegateEqualityComparer(Func<T, T, bool> equals)
        {
            this.equals = equals ?? throw new ArgumentNullException(nameof(equals));
        }

        public bool Equals(T x, T y) => equals(x, y);

        public int GetHashCode(T obj) => 0;
    }

    /// <summary>Shorter forms of the SDK logger's calls.</summary>
    public static class LoggerExtensions
    {
        /// <summary>Logs the exception as an error, with its message as the text.</summary>
        public static void Error(this MeldaRix.Api.Client.Logging.ILogger logger, Exception exception)
        {
            logger.Error(exception, exception.Message);
        }

        /// <summary>Logs an error with the exception, naming the type of the object that logs it.</summary>
        public static void Error(this MeldaRix.Api.Client.Logging.ILogger logger, string message, object? source, Exception exception)
        {
            logger.Error(exception, source == null ? message : $"[{source.GetType().Name}] {message}");
        }
    }

    /// <summary>Size texts.</summary>
    public static class NumberExtensions
    {
        public static string GetFileSizeStringFromBytes(this long bytes)
        {
            return Models.Helpers.FileSizeHelper.GetFileSizeStringFromBytes(bytes);
        }
    }

    /// <summary>Connection helpers.</summary>
    public static class ConnectionServiceExtensions
    {
        /// <summary>Evaluates the connection state off the calling thread.</summary>
        public static Task EvaluateConnectionStateAsync(this IConnectionService connectionService)
        {
            return Task.Run(() => connectionService.EvaluateConnectionState());
        }
    }
}
