// Stand-in for the product's shared client core library (MeldaRix.Client.Core.Diagnostics), which is not in this repo.
#nullable enable
using System;

namespace MeldaRix.Client.Core.Diagnostics
{
    /// <summary>Marks a method whose calls are traced.</summary>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Constructor | AttributeTargets.Property, AllowMultiple = false)]
    public sealed class InterceptorAttribute : Attribute
    {
    }
}
