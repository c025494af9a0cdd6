// Stand-in for the product's model extension methods (MeldaRix.Client.Windows.Models.Extensions), which are not in this repo.
using System;

namespace MeldaRix.Client.Windows.Models.Extensions
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// Casts one object to the given model type, naming both types when it is not one.
        /// </summary>
        public static T Cast<T>(this object value)
        {
            if (value is T typed)
            {
                return typed;
            }

            throw new InvalidCastException($"A {value?.GetType().Name ?? "null"} is not a {typeof(T).Name}.");
        }
    }
}
