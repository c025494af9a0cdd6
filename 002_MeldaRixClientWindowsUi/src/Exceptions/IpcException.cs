/*
 * Defines a serializable exception that pairs a message with an SfResult value set at
 * construction.
 */
using System;
using System.Runtime.Serialization;
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.Exceptions
{
    [Serializable]
    public class IpcException: Exception
    {
        public readonly SfResult ErrorResult;

        /// <summary>
        /// The message goes to Exception as given, with no null substitution.
        /// </summary>
        public IpcException(SfResult errorResult, string message)
            : base(message)
        {
            ErrorResult = errorResult;
        }

        protected IpcException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
