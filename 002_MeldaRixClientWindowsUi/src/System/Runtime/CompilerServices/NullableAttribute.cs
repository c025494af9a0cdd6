/*
 * Declares an internal NullableAttribute that stores nullability flags as bytes. It may be applied
 * once to a class, field, event, parameter, property, return value or generic parameter, and it is
 * not inherited.
 */
#pragma warning disable CS1591
namespace System.Runtime.CompilerServices {
    [global::System.AttributeUsage(
        global::System.AttributeTargets.Class |
        global::System.AttributeTargets.Field |
        global::System.AttributeTargets.Event |
        global::System.AttributeTargets.Parameter |
        global::System.AttributeTargets.Property |
        global::System.AttributeTargets.ReturnValue |
        global::System.AttributeTargets.GenericParameter,
        AllowMultiple = false,
        Inherited = false)
    ]
    internal sealed class NullableAttribute : global::System.Attribute {
        public readonly byte[] NullableFlags;
        /// <summary>
        /// A single flag is wrapped in a one-element array, so both constructors expose their flags
        /// through the same field; for example, flag 1 gives { 1 }.
        /// </summary>
        public NullableAttribute(byte flag) => NullableFlags = new byte[] { flag };
        public NullableAttribute(byte[] flags) => NullableFlags = flags;
    }
}
#pragma warning restore CS1591
