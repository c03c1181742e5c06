/*
 * Small extensions the import and export code calls: file sizes for people, PNG files of
 * bitmaps, closed polylines and array copies.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ImportExportLib
{
    internal static class ImportExportExtensions
    {
        /// <summary>A byte count as "12.3 MB".</summary>
        public static string HumanReadable(this long bytes)
        {
            string[] units = { "B", "KB", "MB", "GB", "TB" };
            double size = bytes;
            int unit = 0;
            while (size >= 1024 && unit < units.Length - 1)
            {
                size /= 1024;
                unit++;
            }

            return size.ToString(unit == 0 ? "0" : "0.0") + " " + units[unit];
        }

        public static void SaveAsPNG(this BitmapSource bitmap, string filename)
        {
            CommonLib.HelperCode.BitmapExtensions.Save(bitmap, filename);
        }

        /// <summary>Whether the polyline ends where it starts.</summary>
        public static bool IsClosed(this IList<Point> polyline)
        {
            return polyline.Count > 2 && polyline.First() == polyline.Last();
        }

        /// <summary>The grid as text, a line per row (north first), nulls left empty.</summary>
        public static string ToCsv(this double[,] grid, double nullValue, char separator)
        {
            var text = new System.Text.StringBuilder();
            for (int row = 0; row < grid.GetLength(1); row++)
            {
                for (int column = 0; column < grid.GetLength(0); column++)
                {
                    if (column > 0)
                    {
                        text.Append(separator);
                    }

                    if (grid[column, row] != nullValue)
                    {
                        text.Append(grid[column, row].ToString(System.Globalization.CultureInfo.InvariantCulture));
                    }
                }

                text.AppendLine();
            }

            return text.ToString();
        }

        public static T[] Copy<T>(this T[] array)
        {
            return (T[])array.Clone();
        }
    }
}
