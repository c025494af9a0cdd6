using System;
using System.Linq;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// The types that a file in the roaming storage may name: the product's own models, the
    /// collections that hold them and plain values.
    /// </summary>
    public static class RoamingFileTypes
    {
        public static bool IsAllowed(Type type)
        {
            if (type.IsArray)
            {
                return IsAllowed(type.GetElementType());
            }

            bool known = type.Namespace == "System" ? type.IsValueType || type == typeof(string) || type == typeof(object) || type == typeof(Version)
                : type.Namespace == "System.Collections.Generic" || type.Namespace == "System.Collections.Concurrent" || type.Namespace?.StartsWith("MeldaRix.") == true;
            return known && type.GetGenericArguments().All(IsAllowed);
        }
    }
}
