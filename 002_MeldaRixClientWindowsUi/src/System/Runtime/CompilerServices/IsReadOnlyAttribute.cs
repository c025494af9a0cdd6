/*
 * Declares an empty internal IsReadOnlyAttribute, with warning CS1591 suppressed around it.
 */
#pragma warning disable CS1591
namespace System.Runtime.CompilerServices {
    internal sealed class IsReadOnlyAttribute : global::System.Attribute {}
}
#pragma warning restore CS1591
