/*
 * Compresses and decompresses whole byte arrays in memory with GZip, the only method handled here.
 * Any other compression method throws NotImplementedException, and both methods return new arrays.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace VelroRa.HelperCode
{
	public class PctiCompressionHelpers
	{
		public static byte[] CompressByteArray(byte[] data, FileComponents.PctiCompressionMethods compressionMethod)
		{
			if (compressionMethod == FileComponents.PctiCompressionMethods.GZipStream)
			{
				MemoryStream memoryStream = new MemoryStream();	
				using (GZipStream gZipStream = new GZipStream(memoryStream, CompressionMode.Compress))
				{
					gZipStream.Write(data, 0, data.Length);
					// Closing the GZip stream before ToArray flushes the remaining compressed data
					// and the footer. ToArray still works after the memory stream has been closed
					// along with it.
					gZipStream.Close();
				}
				return memoryStream.ToArray();
			}
			throw new NotImplementedException();
		}

		public static byte[] DecompressByteArray(byte[] zippedData, FileComponents.PctiCompressionMethods compressionMethod)
		{
			if (compressionMethod == FileComponents.PctiCompressionMethods.GZipStream)
			{
				byte[] unzippedData = new byte[0];
				using (GZipStream gZipStream = new GZipStream(new MemoryStream(zippedData), CompressionMode.Decompress))
				{
					byte[] buffer = new byte[4096];
					using (MemoryStream memoryStream = new MemoryStream())
					{
						int bytesRead = 0;
						// The decompressed size is not known in advance, so reading continues in
						// 4096-byte chunks until Read returns zero.
						do
						{
							bytesRead = gZipStream.Read(buffer, 0, 4096);
							if (bytesRead > 0)
							{
								memoryStream.Write(buffer, 0, bytesRead);
							}
						}
						while (bytesRead > 0);
						unzippedData = memoryStream.ToArray();
					}
				}
				return unzippedData;
			}
			throw new NotImplementedException();
		}
	}
}
