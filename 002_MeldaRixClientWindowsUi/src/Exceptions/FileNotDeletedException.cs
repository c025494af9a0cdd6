using System;
using System.Runtime.Serialization;

namespace MeldaRix.Client.Windows.Ui.Exceptions
{
    /// <summary>
    /// Defines a serializable exception with a message and an optional inner exception, and
    /// replaces a null message with an empty string.
    /// </summary>
    [Serializable]
    public class FileNotDeletedException : Exception
    {
        public FileNotDeletedException(string message) : base(message ?? "")
        {
        }

        public FileNotDeletedException(string message, Exception innerException) : base(message ?? "", innerException)
        {
        }

        /// <summary>
        /// Restores only the base Exception state when deserialized.
        /// </summary>
        protected FileNotDeletedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
