/*
 * Declares an empty internal attribute, with warning CS1591 suppressed around the declaration.
 */
#pragma warning disable CS1591
namespace Microsoft.CodeAnalysis {
    internal sealed class EmbeddedAttribute : global::System.Attribute {}
}
#pragma warning restore CS1591
