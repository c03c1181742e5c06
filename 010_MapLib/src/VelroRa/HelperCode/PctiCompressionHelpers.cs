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
				byte[] array = new byte[0];
				using (GZipStream gZipStream = new GZipStream(new MemoryStream(zippedData), CompressionMode.Decompress))
				{
					byte[] array2 = new byte[4096];
					using (MemoryStream memoryStream = new MemoryStream())
					{
						int num = 0;
						do
						{
							num = gZipStream.Read(array2, 0, 4096);
							if (num > 0)
							{
								memoryStream.Write(array2, 0, num);
							}
						}
						while (num > 0);
						array = memoryStream.ToArray();
					}
				}
				return array;
			}
			throw new NotImplementedException();
		}
	}
}
