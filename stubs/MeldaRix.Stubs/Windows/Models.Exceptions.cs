// Stand-in for the product's model exceptions (MeldaRix.Client.Windows.Models.Exceptions), which are not in this repo.
using System;

namespace MeldaRix.Client.Windows.Models.Exceptions
{
    /// <summary>
    /// Thrown when a value has a derived type the code does not handle.
    /// </summary>
    public class UnexpectedDerivedTypeException : Exception
    {
        public UnexpectedDerivedTypeException(object value, Type baseType)
            : base($"Unexpected type '{value?.GetType().FullName ?? "null"}' derived from '{baseType?.FullName}'.")
        {
        }
    }
}
