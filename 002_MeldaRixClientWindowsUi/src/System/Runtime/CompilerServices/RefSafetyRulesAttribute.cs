/*
 * Declares an internal attribute, allowed once per module, that holds an int version set by its
 * constructor and read-only afterward.
 */
#pragma warning disable CS1591
namespace System.Runtime.CompilerServices {
    [global::System.AttributeUsage(
        global::System.AttributeTargets.Module,
        AllowMultiple = false,
        Inherited = false)
    ]
    internal sealed class RefSafetyRulesAttribute : global::System.Attribute {
        public readonly int Version;
        public RefSafetyRulesAttribute(int version) => this.Version = version;
    }
}
#pragma warning restore CS1591
