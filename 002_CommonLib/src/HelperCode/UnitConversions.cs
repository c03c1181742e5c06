using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using CommonLib.Models;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Conversions between angle notations (decimal degrees, degrees-minutes(-seconds), the Topcon DDD.MMSS
    /// form, radians), slope notations (percent, 1-in-N ratio, degrees) and the vector products the line
    /// geometry uses.
    /// </summary>
    public static class UnitConversions
    {
        #region Angles
        public static double Rad2Deg(double radians) => GeoCalcs.Rad2Deg(radians);

        public static double Deg2Rad(double degrees) => GeoCalcs.Deg2Rad(degrees);

        /// <summary> Degrees, minutes and seconds; the sign is on the first part that isn't zero. </summary>
        public static DegreesMinutesSeconds DD2DMS(DecimalDegrees decimalDegrees)
        {
            double value = decimalDegrees.Value;
            int sign = value < 0 ? -1 : 1;
            double remaining = Math.Abs(value);
            int degrees = (int)Math.Floor(remaining);
            remaining = (remaining - degrees) * 60;
            int minutes = (int)Math.Floor(remaining);
            double seconds = (remaining - minutes) * 60;
            if (Math.Round(seconds, 3) >= 60) // 59.9996" shows as 60.000": carry it
            {
                seconds = 0;
                minutes++;
            }
            if (minutes >= 60)
            {
                minutes -= 60;
                degrees++;
            }

            var result = new DegreesMinutesSeconds { Degrees = degrees, Minutes = minutes, Seconds = seconds };
            if (sign < 0)
            {
                if (degrees != 0) result.Degrees = -degrees;
                else if (minutes != 0) result.Minutes = -minutes;
                else result.Seconds = -seconds;
            }
            return result;
        }

        /// <summary> Reads "D M S" (as DegreesMinutesSeconds.Formatted writes it); a minus on any part makes it negative. </summary>
        public static DecimalDegrees DMS2DD(string degreesMinutesSeconds)
        {
            var parts = degreesMinutesSeconds.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => double.Parse(p, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
            if (parts.Length == 0 || parts.Length > 3)
                throw new FormatException($"'{degreesMinutesSeconds}' is not in degrees, minutes and seconds.");

            double result = 0;
            for (int i = 0; i < parts.Length; i++)
                result += Math.Abs(parts[i]) / Math.Pow(60, i);
            bool negative = degreesMinutesSeconds.Contains('-');
            return new DecimalDegrees(negative ? -result : result);
        }

        /// <summary> Reads "D:M:S" (e.g. "-27:28:12.5"); a minus on any part makes it negative. </summary>
        public static double ColonSeparatedDMS2DD(string degreesMinutesSeconds) => DMS2DD(degreesMinutesSeconds.Replace(':', ' '));

        public static DegreesMinutes DD2DM(double decimalDegrees)
        {
            int degrees = (int)Math.Truncate(decimalDegrees);
            return new DegreesMinutes { Degrees = degrees, Minutes = (degrees == 0 ? decimalDegrees : Math.Abs(decimalDegrees - degrees)) * 60 };
        }

        /// <summary> Reads the DDMM.mmm form (as DegreesMinutes writes it), e.g. "3352.5" is 33° 52.5'. </summary>
        public static DecimalDegrees DM2DD(string degreesMinutes)
        {
            double value = double.Parse(degreesMinutes, NumberStyles.Float, CultureInfo.InvariantCulture);
            double absolute = Math.Abs(value);
            double degrees = Math.Floor(absolute / 100);
            double minutes = absolute - degrees * 100;
            double result = degrees + minutes / 60;
            return new DecimalDegrees(value < 0 ? -result : result);
        }

        public static TopconDegreesMinutesSeconds DD2TopconDMS(DecimalDegrees decimalDegrees)
        {
            var dms = DD2DMS(decimalDegrees);
            return new TopconDegreesMinutesSeconds { Degrees = dms.Degrees, Minutes = Math.Abs(dms.Minutes), Seconds = Math.Abs(dms.Seconds) };
        }

        public static DecimalDegrees TopconDMS2DD(TopconDegreesMinutesSeconds topconDms)
        {
            double result = Math.Abs(topconDms.Degrees) + topconDms.Minutes / 60.0 + topconDms.Seconds / 3600.0;
            return new DecimalDegrees(topconDms.Degrees < 0 ? -result : result);
        }
        #endregion

        #region Slopes
        /// <summary> A 1-in-N ratio as a percent slope, e.g. 1 in 2000 is 0.05%. </summary>
        public static double Ratio2Percent(double ratio) => 100 / ratio;

        /// <summary> A percent slope as the N of a 1-in-N ratio, e.g. 0.05% is 1 in 2000; rounded to decimals when given. </summary>
        public static double Percent2Ratio(double percent, int decimals = -1) => decimals < 0 ? 100 / percent : Math.Round(100 / percent, decimals);

        public static double Percent2Deg(this double percent) => Rad2Deg(Math.Atan(percent / 100));

        public static double Deg2Percent(this double degrees) => Math.Tan(Deg2Rad(degrees)) * 100;
        #endregion

        #region Vectors
        /// <summary> AB · BC: positive when C lies beyond B, seen from A. </summary>
        public static double DotProduct(Point pointA, Point pointB, Point pointC)
        {
            return (pointB.X - pointA.X) * (pointC.X - pointB.X) + (pointB.Y - pointA.Y) * (pointC.Y - pointB.Y);
        }

        /// <summary> AB × AC: positive when C lies left of the line from A to B; divided by |AB| it is C's signed distance to the line. </summary>
        public static double CrossProduct(Point pointA, Point pointB, Point pointC)
        {
            return (pointB.X - pointA.X) * (pointC.Y - pointA.Y) - (pointB.Y - pointA.Y) * (pointC.X - pointA.X);
        }

        public static double DotProduct(XYZPoint pointA, XYZPoint pointB, Point pointC) => DotProduct((Point)pointA, (Point)pointB, pointC);

        public static double CrossProduct(XYZPoint pointA, XYZPoint pointB, Point pointC) => CrossProduct((Point)pointA, (Point)pointB, pointC);

        public static Point RotatePointAroundOrigin(double degrees, Point point) => GeoCalcs.RotatePointAroundPoint(point, new Point(0, 0), degrees);
        #endregion
    }
}
