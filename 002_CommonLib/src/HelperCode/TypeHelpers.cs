using System;
using System.Globalization;

namespace CommonLib.HelperCode
{
    public static class TypeHelpers
    {
        public static bool IsNumeric(this object obj, bool allowInfinityOrNaNs = true)
        {
            if (obj == null || obj is DateTime || obj is bool) return false;
            if (obj is short) { short x = (short)obj; }
            else if (obj is int) { int x = (int)obj; }
            else if (obj is long) { long x = (long)obj; }
            else if (obj is decimal) { decimal x = (decimal)obj; }
            else if (obj is float) { float x = (float)obj; return (allowInfinityOrNaNs) || (!float.IsInfinity(x) && !float.IsNaN(x)); }
            else if (obj is double) { double x = (double)obj; return (allowInfinityOrNaNs) || (!double.IsInfinity(x) && !double.IsNaN(x)); }
            else { double d; var success = double.TryParse(obj.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out d); return success && (allowInfinityOrNaNs || (!double.IsInfinity(d) && !double.IsNaN(d))); }
            return true;
        }

        /// <summary>
        /// Use IsNumeric instead, as this added functionality in an attempt to be culture-aware.
        /// </summary>
        /// <param name="numberString"></param>
        /// <returns></returns>
        [Obsolete]
        public static bool IsNumber_Obsolete(string numberString)
        {
            //http://stackoverflow.com/questions/36112070/how-check-string-is-tonumber-or-no-with-c-sharp
            //http://stackoverflow.com/questions/18515178/detect-a-negative-number-from-string/18515234#18515234

            char[] chars = numberString.ToCharArray();
            var numbers = 0;
            var decimalCount = 0;
            var spaceCount = 0;
            foreach (char c in chars)
            {
                if (c >= '0' && c <= '9')
                {
                    numbers++;
                }
                else if (c == '.')
                {
                    decimalCount++;
                }
                else if (c == ' ')
                {
                    spaceCount++;
                }
                else
                {
                    return false;
                }
            }

            return numbers > 0 && decimalCount < 2;
        }

        /// <summary>
        /// Tells whether the object is a valid double. For reasons including ease of use in the EvaluationRecord.cs object,
        /// it returns false if the value is NaN, Infinity, MinValue, or MaxValue. This also makes it useful for testing
        /// whether a net device numeric geospatial information layer heightmap is available.
        /// </summary>
        public static bool IsValidDouble(object obj, bool invariantCulture)
        {
            return IsValidDouble(obj, out _, invariantCulture);
        }

        /// <summary>
        /// Tells whether the object is a valid double. For reasons including ease of use in the EvaluationRecord.cs object,
        /// it returns false if the value is NaN, Infinity, MinValue, or MaxValue. This also makes it useful for testing
        /// whether a net device numeric geospatial information layer heightmap is available.
        /// </summary>
        public static bool IsValidDouble(object obj, out double result, bool invariantCulture)
        {
            result = double.NaN;

            if (obj == null) return false;


            if (invariantCulture)
            {
                if (double.TryParse(obj.ToString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var x))
                {
                    result = x;
                    return !double.IsInfinity(x) && 
                           !double.IsNaN(x) && 
                           x != double.MaxValue && 
                           x != double.MinValue;
                }
            }
            else
            {
                if (double.TryParse(obj.ToString(), out var x))
                {
                    result = x;
                    return !double.IsInfinity(x) && 
                           !double.IsNaN(x) && 
                           x != double.MaxValue && 
                           x != double.MinValue;
                }
            }

            return false;
        }
    }
}
