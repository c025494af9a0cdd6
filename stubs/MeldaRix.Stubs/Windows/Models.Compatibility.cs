// Stand-in for the product's framework checks (MeldaRix.Client.Windows.Models.Compatibility), which are not in this repo.
using System;

namespace MeldaRix.Client.Windows.Models.Compatibility
{
    /// <summary>
    /// Checks what the running .NET Framework supports.
    /// </summary>
    public static class FrameworkCompatibility
    {
        /// <summary>
        /// True when <typeparamref name="T"/> is one of the System.ValueTuple types, that is when
        /// tuple syntax resolves to the runtime's value tuples.
        /// </summary>
        public static bool IsValueTupleType<T>()
        {
            var type = typeof(T);
            return type.IsValueType
                && type.IsGenericType
                && type.Namespace == "System"
                && type.Name.StartsWith("ValueTuple`", StringComparison.Ordinal);
        }
    }
}
