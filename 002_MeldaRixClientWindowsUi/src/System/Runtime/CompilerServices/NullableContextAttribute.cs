/*
 * Declares an internal attribute that holds one byte flag, may be applied once to a class,
 * delegate, interface, method or struct, and is not inherited.
 */
#pragma warning disable CS1591
namespace System.Runtime.CompilerServices {
    [global::System.AttributeUsage(
        global::System.AttributeTargets.Class |
        global::System.AttributeTargets.Delegate |
        global::System.AttributeTargets.Interface |
        global::System.AttributeTargets.Method |
        global::System.AttributeTargets.Struct,
        AllowMultiple = false,
        Inherited = false)
    ]
    internal sealed class NullableContextAttribute : global::System.Attribute {
        /// <summary>
        /// The field is readonly, so only the constructor can set it.
        /// </summary>
        public readonly byte Flag;
        public NullableContextAttribute(byte flag) => Flag = flag;
    }
}
#pragma warning restore CS1591
