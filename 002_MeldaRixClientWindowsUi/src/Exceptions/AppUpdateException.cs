/*
 * Defines a serializable exception carrying a message and an optional inner exception, and stores
 * a null message as an empty string.
 */
using System;
using System.Runtime.Serialization;

namespace MeldaRix.Client.Windows.Ui.Exceptions
{
	[Serializable]
	public class AppUpdateException : Exception
	{
		public AppUpdateException(string message)
			: base(message ?? "")
		{
		}

		public AppUpdateException(string message, Exception innerException)
			: base(message ?? "", innerException)
		{
		}

		/// <summary>
		/// Used when the exception is deserialized.
		/// </summary>
		protected AppUpdateException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
