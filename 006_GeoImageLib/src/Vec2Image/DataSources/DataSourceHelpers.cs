/*
 * Flattens WPF points into the serial x0, y0, x1, y1 … layout the coordinate code uses, so three
 * points give a six-element array; a null list throws.
 */
using System.Collections.Generic;
using System.Windows;

namespace GeoImageLib.Vec2Image.DataSources
{
    public class DataSourceHelpers
    {
        public static double[] PointListToSerialArray(IList<Point> points)
        {
            var serialData = new double[points.Count * 2];
            var index = 0;
            foreach (var source in points)
            {
                serialData[index] = source.X;
                index++;
                serialData[index] = source.Y;
                index++;
            }
            return serialData;
        }
    }
}
