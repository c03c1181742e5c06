/*
 * Reads the rest of the stream as text; disposing the reader also closes the stream.
 */
using System.IO;

namespace CommonLib.HelperCode
{
    public static class StreamExtensions
    {
        public static string ReadAllAsText(this Stream stream)
        {
            using (StreamReader reader = new StreamReader(stream))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
