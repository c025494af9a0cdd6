using System;
using System.Runtime.Serialization;

namespace MeldaRix.Client.Windows.Ui.Exceptions
{
    /// <summary>
    /// Defines a serializable exception that takes a message and an optional inner exception; each
    /// message constructor uses an empty string when given null.
    /// </summary>
    [Serializable]
    public class FileNotCopiedException : Exception
    {
        public FileNotCopiedException(string message) : base(message ?? "")
        {
        }

        public FileNotCopiedException(string message, Exception innerException) : base(message ?? "", innerException)
        {
        }

        /// <summary>
        /// Called during deserialization.
        /// </summary>
        protected FileNotCopiedException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
