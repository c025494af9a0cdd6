/*
 * Defines a serializable exception with a message and an optional inner exception; messages go to
 * Exception unchanged, with no null substitution.
 */
using System;
using System.Runtime.Serialization;

namespace MeldaRix.Client.Windows.Ui.Exceptions
{
	[Serializable]
	public class RoamingFileLockException : Exception
	{
		public RoamingFileLockException(string message)
			: base(message)
		{
		}

		public RoamingFileLockException(string message, Exception innerException)
			: base(message, innerException)
		{
		}

		/// <summary>
		/// Used when deserializing.
		/// </summary>
		protected RoamingFileLockException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}
