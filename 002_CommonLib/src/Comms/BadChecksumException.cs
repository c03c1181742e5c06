/*
 * Exception raised for a line whose checksum doesn't match; its string constructor puts the
 * expected checksum and the offending line into the message.
 */
using System;
using System.Runtime.Serialization;

namespace CommonLib.Comms
{
	[Serializable]
	internal class BadChecksumException : Exception
	{
		public BadChecksumException()
		{
		}

		/// <summary>
		/// Drops the last three characters, the "*hh" checksum suffix of an NMEA sentence, before
		/// computing the expected checksum; a line shorter than three characters makes Substring
		/// throw.
		/// </summary>
		public BadChecksumException(string message) : base("Expected checksum: " + SerialPortReader.GetNMEAChecksum(message.Substring(0,message.Length-3))+ " line: " + message)
		{
		}

		public BadChecksumException(string message, Exception innerException) : base(message, innerException)
		{
		}

		protected BadChecksumException(SerializationInfo info, StreamingContext context) : base(info, context)
		{
		}
	}
}
