// Stand-in for the AutoNotifier library (AutoNotifier), which is not in this repo.
using System;
using System.ComponentModel;

namespace AutoNotifier
{
    /// <summary>
    /// A class that raises PropertyChanged through OnPropertyChanged.
    /// </summary>
    public interface IAutoNotifier : INotifyPropertyChanged
    {
        void OnPropertyChanged(string name = null);
    }

    /// <summary>
    /// Marks a command property. The product's generator exposes it to the view; here it is a plain marker.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method | AttributeTargets.Field, AllowMultiple = false)]
    public sealed class AutoCommandAttribute : Attribute
    {
    }

    /// <summary>
    /// Names a method to be called after the marked property changes.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Field, AllowMultiple = true)]
    public sealed class AutoNotifierChangedAttribute : Attribute
    {
        public AutoNotifierChangedAttribute(string methodName)
        {
            MethodName = methodName;
        }

        public string MethodName { get; }
    }
}
