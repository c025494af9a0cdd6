/*
 * Defines a serializable exception whose message constructors swap a null message for an empty
 * string.
 */
using System;
using System.Runtime.Serialization;

namespace MeldaRix.Client.Windows.Ui.Exceptions
{
	[Serializable]
	public class DesktopIpcException : Exception
	{
		public DesktopIpcException(string message)
			: base(message ?? "")
		{
		}

		public DesktopIpcException(string message, Exception innerException)
			: base(message ?? "", innerException)
		{
		}

		/// <summary>
		/// Restores the base Exception state from serialized data.
		/// </summary>
		protected DesktopIpcException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
