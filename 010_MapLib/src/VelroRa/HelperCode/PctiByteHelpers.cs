/*
 * Converts fixed-width fields inside a byte array to and from strings, booleans, integers and
 * floating-point values, and reads an exact run of bytes from a stream. Each Get overload that
 * takes a start and a count copies that slice into a new array and passes it to the single-array
 * overload, which decodes from index zero with BitConverter, so byte order follows the running
 * machine. Each Set method fits the encoded value to the field width by zero-padding or cutting
 * it, writes it into the caller's array in place, and returns that same array.
 */
using System;
using System.IO;
using System.Text;

namespace VelroRa.HelperCode
{
	public static class PctiByteHelpers
	{
		/// <summary>
		/// Copies only this field into a fresh array so the decoder cannot read past it;
		/// Buffer.BlockCopy throws if startByte plus byteCount runs beyond fullArray.
		/// </summary>
		public static string GetString(byte[] fullArray, int startByte, int byteCount)
		{
			byte[] array = new byte[byteCount];
			Buffer.BlockCopy(fullArray, startByte, array, 0, byteCount);
			return GetString(array);
		}

		public static string GetString(byte[] array)
		{
			// The field is read as zero-terminated ASCII: the text ends at the first zero byte, or
			// spans the whole array if there is none. For example, bytes 0x41 0x42 0x00 0x43 give
			// "AB".
			int length = array.Length;
			for (int i = 0; i < array.Length; i++)
			{
				if (array[i] == 0)
				{
					length = i;
					break;
				}
			}
			return Encoding.ASCII.GetString(array, 0, length);
		}

		public static bool GetBoolean(byte[] fullArray, int startByte, int byteCount)
		{
			byte[] array = new byte[byteCount];
			Buffer.BlockCopy(fullArray, startByte, array, 0, byteCount);
			return GetBoolean(array);
		}

		public static bool GetBoolean(byte[] array)
		{
			// BitConverter looks only at the first byte, and any nonzero value there is true, so a
			// wider field is judged by its first byte alone.
			return BitConverter.ToBoolean(array, 0);
		}

		public static int GetInt32(byte[] fullArray, int startByte, int byteCount)
		{
			// The slice must hold at least four bytes or BitConverter.ToInt32 throws; any bytes
			// after the fourth are ignored.
			byte[] array = new byte[byteCount];
			Buffer.BlockCopy(fullArray, startByte, array, 0, byteCount);
			return GetInt32(array);
		}

		public static int GetInt32(byte[] array)
		{
			return BitConverter.ToInt32(array, 0);
		}

		public static short GetInt16(byte[] array)
		{
			return BitConverter.ToInt16(array, 0);
		}

		public static short GetInt16(byte[] fullArray, int startByte, int byteCount)
		{
			byte[] array = new byte[byteCount];
			Buffer.BlockCopy(fullArray, startByte, array, 0, byteCount);
			return GetInt16(array);
		}

		public static ushort GetUInt16(byte[] array)
		{
			return BitConverter.ToUInt16(array, 0);
		}

		public static ushort GetUInt16(byte[] fullArray, int startByte, int byteCount)
		{
			byte[] array = new byte[byteCount];
			Buffer.BlockCopy(fullArray, startByte, array, 0, byteCount);
			return GetUInt16(array);
		}

		public static double GetDouble(byte[] fullArray, int startByte)
		{
			// Always takes eight bytes, the full width of a double, so startByte must leave at
			// least eight bytes in fullArray.
			byte[] array = new byte[8];
			Buffer.BlockCopy(fullArray, startByte, array, 0, 8);
			return GetDouble(array);
		}

		public static double GetDouble(byte[] fullArray, int startByte, int byteCount)
		{
			byte[] array = new byte[8];
			// A shorter field is placed at the high end of the eight-byte buffer and the low bytes
			// stay zero. On a little-endian machine a four-byte field therefore supplies the sign,
			// the exponent and the top mantissa bits. A byteCount above eight makes the offset
			// negative, and the copy throws.
			Buffer.BlockCopy(fullArray, startByte, array, 8 - byteCount, byteCount);
			return GetDouble(array);
		}

		public static double GetDouble(byte[] array)
		{
			return BitConverter.ToDouble(array, 0);
		}

		public static float GetSingle(byte[] fullArray, int startByte, int byteCount)
		{
			byte[] array = new byte[byteCount];
			Buffer.BlockCopy(fullArray, startByte, array, 0, byteCount);
			return GetSingle(array);
		}

		public static float GetSingle(byte[] array)
		{
			return BitConverter.ToSingle(array, 0);
		}

		public static byte[] SetString(byte[] fullArray, int startByte, int byteCount, string text)
		{
			// Encoding.ASCII turns any character outside ASCII into '?', one byte per character.
			byte[] bytes = Encoding.ASCII.GetBytes(text);
			byte[] array;
			if (bytes.Length == byteCount)
			{
				array = bytes;
			}
			else
			{
				// Shorter text is zero-padded to the field width, and GetString later reads that
				// padding as the terminator. Longer text is cut to its first byteCount bytes. For
				// example, "ABC" in a five-byte field is written as A, B, C and then two zero
				// bytes.
				array = new byte[byteCount];
				if (bytes.Length < byteCount)
				{
					Buffer.BlockCopy(bytes, 0, array, 0, bytes.Length);
				}
				else
				{
					Buffer.BlockCopy(bytes, 0, array, 0, byteCount);
				}
			}
			// The write happens in place, so the returned array is the caller's own array and not
			// a copy.
			Buffer.BlockCopy(array, 0, fullArray, startByte, byteCount);
			return fullArray;
		}

		public static byte[] SetBoolean(byte[] fullArray, int startByte, int byteCount, bool val)
		{
			// BitConverter gives a single byte, 1 or 0, so a wider field gets that byte followed
			// by zeros.
			byte[] bytes = BitConverter.GetBytes(val);
			byte[] array;
			if (bytes.Length == byteCount)
			{
				array = bytes;
			}
			else
			{
				array = new byte[byteCount];
				if (bytes.Length < byteCount)
				{
					Buffer.BlockCopy(bytes, 0, array, 0, bytes.Length);
				}
				else
				{
					Buffer.BlockCopy(bytes, 0, array, 0, byteCount);
				}
			}
			Buffer.BlockCopy(array, 0, fullArray, startByte, byteCount);
			return fullArray;
		}

		public static byte[] SetInt16(byte[] fullArray, int startByte, int byteCount, short val)
		{
			byte[] bytes = BitConverter.GetBytes(val);
			byte[] array;
			if (bytes.Length == byteCount)
			{
				array = bytes;
			}
			else
			{
				array = new byte[byteCount];
				if (bytes.Length < byteCount)
				{
					Buffer.BlockCopy(bytes, 0, array, 0, bytes.Length);
				}
				else
				{
					Buffer.BlockCopy(bytes, 0, array, 0, byteCount);
				}
			}
			Buffer.BlockCopy(array, 0, fullArray, startByte, byteCount);
			return fullArray;
		}

		public static byte[] SetInt32(byte[] fullArray, int startByte, int byteCount, int val)
		{
			byte[] bytes = BitConverter.GetBytes(val);
			byte[] array;
			if (bytes.Length == byteCount)
			{
				array = bytes;
			}
			else
			{
				array = new byte[byteCount];
				if (bytes.Length < byteCount)
				{
					Buffer.BlockCopy(bytes, 0, array, 0, bytes.Length);
				}
				else
				{
					// When the field is narrower than four bytes, the first bytes are kept, and on
					// a little-endian machine those are the low-order ones. For example, 300 in a
					// one-byte field is stored as 44.
					Buffer.BlockCopy(bytes, 0, array, 0, byteCount);
				}
			}
			Buffer.BlockCopy(array, 0, fullArray, startByte, byteCount);
			return fullArray;
		}

		public static byte[] SetSingle(byte[] fullArray, int startByte, int byteCount, float val)
		{
			byte[] bytes = BitConverter.GetBytes(val);
			byte[] array;
			if (bytes.Length == byteCount)
			{
				array = bytes;
			}
			else
			{
				array = new byte[byteCount];
				if (bytes.Length < byteCount)
				{
					Buffer.BlockCopy(bytes, 0, array, 0, bytes.Length);
				}
				else
				{
					Buffer.BlockCopy(bytes, 0, array, 0, byteCount);
				}
			}
			Buffer.BlockCopy(array, 0, fullArray, startByte, byteCount);
			return fullArray;
		}

		public static byte[] SetDouble(byte[] fullArray, int startByte, int byteCount, double val)
		{
			byte[] bytes = BitConverter.GetBytes(val);
			byte[] array;
			if (bytes.Length == byteCount)
			{
				array = bytes;
			}
			else
			{
				array = new byte[byteCount];
				if (bytes.Length < byteCount)
				{
					Buffer.BlockCopy(bytes, 0, array, 0, bytes.Length);
				}
				else
				{
					// Unlike the other setters, a narrower field keeps the last bytes of the
					// double. This matches the high-end placement that the three-argument
					// GetDouble reads back.
					Buffer.BlockCopy(bytes, bytes.Length - byteCount, array, 0, byteCount);
				}
			}
			Buffer.BlockCopy(array, 0, fullArray, startByte, byteCount);
			return fullArray;
		}

		public static byte[] ReadBytes(Stream stream, int startByte, int length)
		{
			int offset = 0;
			int remaining = length;
			byte[] array = new byte[length];
			// Setting Position means the stream must support seeking.
			stream.Position = startByte;
			// Read may return fewer bytes than requested, so the loop continues until the whole
			// length is filled. A zero return means the stream ended early; that is sent to
			// telemetry and then raised as an error telling the user the file is incomplete.
			while (remaining > 0)
			{
				int bytesRead = stream.Read(array, offset, remaining);
				if (bytesRead <= 0)
				{
					CommonLib.Telemetry.TrackException(new EndOfStreamException($"End of stream reached with {remaining} bytes left to read"));
					throw new CommonLib.Models.ExceptionTelemetryIgnored("An error occurred, check your file. Part, or all, of the file was missing");
				}
				remaining -= bytesRead;
				offset += bytesRead;
			}
			return array;
		}
	}
}
