/*
 * Helpers shared by the data sources. One finds a System.Drawing image encoder by format. The
 * others push flat x,y coordinate arrays through an ICoordinateTransform, for one array or for
 * each array of a list, and always write into new arrays so the input stays unchanged.
 */
using System.Collections.Generic;
using System.Drawing.Imaging;
using GeoImageLib.Vec2Image.CoordinateTransform;

namespace GeoImageLib.Vec2Image
{
    internal class Utility
    {
        /// <summary>
        /// Scans the installed encoders and returns null when none matches the format's Guid.
        /// </summary>
        public static ImageCodecInfo GetEncoder(System.Drawing.Imaging.ImageFormat format)
        {
            foreach (var codec in ImageCodecInfo.GetImageEncoders())
            {
                if (codec.FormatID == format.Guid)
                {
                    return codec;
                }
            }
            return null;
        }

        public static List<double[]> Transform(List<double[]> data, ICoordinateTransform transform)
        {
            var transformedData = new List<double[]>();
            foreach (var d in data)
            {
                var td = Transform(d, transform);
                transformedData.Add(td);
            }
            return transformedData;
        }

        public static double[] Transform(double[] data, ICoordinateTransform transform)
        {
            if (data == null)
            {
                return null;
            }
            var transfomedData = new double[data.Length];
            // Values are read as (x, y) pairs. With an odd length the last value has no partner
            // and its slot stays 0; for example, length 5 transforms indices 0 to 3 only.
            for (int i = 0, j = 0; i < data.Length - 1; i += 2, j += 2)
            {
                var x = data[i];
                var y = data[i + 1];
                transform.Transform(x, y, out var outX, out var outY);
                transfomedData[j] = outX;
                transfomedData[j + 1] = outY;
            }
            return transfomedData;
        }
    }
}
