// Stand-in for the product's utility extension methods (MeldaRix.Client.Windows.Util.Extensions), which are not in this repo.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Util.Extensions
{
    public static class CollectionExtensions
    {

        /// <summary>
        /// Adds the item only when the condition holds.
        /// </summary>
        public static void AddIf<T>(this ICollection<T> collection, bool condition, T item)
        {
            if (condition)
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// True when the collection holds no item.
        /// </summary>
        public static bool IsEmpty<T>(this ICollection<T> collection)
        {
            return collection.Count == 0;
        }

        /// <summary>
        /// Replaces the whole content of the list with the given items.
        /// </summary>
        public static void ReplaceWithRange(this IList list, IEnumerable items)
        {
            var newItems = items?.Cast<object>().ToList() ?? new List<object>();
            list.Clear();
            foreach (var item in newItems)
            {
                list.Add(item);
            }
        }

        /// <summary>
        /// The first element of each key, in the source's order.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
        {
            var seen = new HashSet<TKey>();
            foreach (var element in source)
            {
                if (seen.Add(keySelector(element)))
                {
                    yield return element;
                }
            }
        }
    }

    public static class TaskWaitExtensions
    {

    }

    public static class EnumExtensions
    {
        /// <summary>
        /// The [Description] texts (or the names) of the enum's values. With
        /// <paramref name="setFlagsOnly"/> only the non-zero flags set in the value are listed.
        /// </summary>
        public static IEnumerable<string> GetDescriptions(this Enum value, bool setFlagsOnly)
        {
            var type = value.GetType();
            foreach (Enum candidate in Enum.GetValues(type))
            {
                if (setFlagsOnly && (Convert.ToUInt64(candidate) == 0 || !value.HasFlag(candidate)))
                {
                    continue;
                }

                var field = type.GetField(candidate.ToString(), BindingFlags.Public | BindingFlags.Static);
                var description = field?.GetCustomAttribute<DescriptionAttribute>();
                yield return description?.Description ?? candidate.ToString();
            }
        }
    }
}
