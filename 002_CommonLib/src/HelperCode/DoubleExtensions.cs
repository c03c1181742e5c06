using System;
using System.Globalization;
using System.Windows;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// A bunch of utility functions for manipulating doubles.
    /// </summary>
    public static class DoubleExtensions
    {
        /// <summary> An angle in radians as degrees. </summary>
        public static double ToDegrees(this double radians) => GeoCalcs.Rad2Deg(radians);

        #region Rounding
        /// <summary>
        /// Rounds a double-precision floating-point value to a specified nearest increment. Rounds up to nearest (i.e. 1.6 -> 2)
        /// </summary>
        /// <param name="passednumber">The double-precision floating-point value to be rounded.</param>
        /// <param name="roundto">The floating-point increment to round to.</param>
        /// <returns>The rounded double-precision floating-point value.</returns>
        public static double RoundToNearest(this double passednumber, double roundto)
        {
            if (double.IsNaN(roundto) || double.IsInfinity(roundto) || roundto <= 0.0)
            {
                throw new ArgumentOutOfRangeException("roundto", "Must be greater than 0 and not NaN or infinity");
            }

            //This method has a bug for floating point rounding because floating point rounding does not work for base 10 based rounding systems. Your decimals
            //have no meaning. For example 1.005 can never actually hold the value of 1.005 it will be 1.004999 because that value cannot be represented
            //in a system based on powers of 2.

            //This means that roundto values have harsh cutoffs that are not related to decimals. For example it may say that 1.505 should be rounded to 1.51 but
            //that will not work, because that floating point actually is not the same as that decimal 1.505. Because it is 1.5049999 to be rounded to 1.5

            //http://stackoverflow.com/questions/3710138/consistently-rounding-prices-at-the-penny-floarounding-floating-point-numbers-r
            //http://stackoverflow.com/questions/1920727/how-to-make-a-float-value-which-is-actually-in-decimal-to-be-rounded-off-which-i?rq=1
            double val = Math.Round(passednumber / roundto) * roundto;

            //Concept here, make sure we only round to the roundto base provided. Added to resolve floating rounding issues mentioned above. Higher precision is replaced with 0's
            //No performance loss because Math.Round is significantly more resource intensive
            var roundtoSignificantPrecision = System.BitConverter.GetBytes(decimal.GetBits((decimal)roundto)[3])[2]; //http://msdn.microsoft.com/en-us/library/system.decimal.getbits.aspx

            return Math.Round(val, roundtoSignificantPrecision);
        }

        public static int RoundToNearest(this double passednumber, int roundto = 1)
        {
            if (double.IsNaN(passednumber) || double.IsInfinity(passednumber))
            {
                throw new ArgumentOutOfRangeException("passednumber", "Can't round NaN or infinity to nearest integer");
            }

            return (int)passednumber.RoundToNearest((double)roundto);
        }

        public static float RoundToNearest(this double passednumber, float roundto)
        {
            return (float)passednumber.RoundToNearest((double)roundto);
        }

        //This will round uint to the nearest (one argument) Local varaible cannot be unit because it matching the extension method being called below
        public static uint RoundToNearest(this double passednumber, uint roundto)
        {
            if (double.IsNaN(passednumber) || double.IsInfinity(passednumber))
            {
                throw new ArgumentOutOfRangeException("passednumber", "Can't round NaN or infinity to nearest unsigned integer");
            }

            return (uint)passednumber.RoundToNearest((double)roundto);
        }

        public static byte RoundToNearest(this double passednumber, byte roundto)
        {
            if (double.IsNaN(passednumber) || double.IsInfinity(passednumber))
            {
                throw new ArgumentOutOfRangeException("passednumber", "Can't round NaN or infinity to nearest byte");
            }

            return (byte)passednumber.RoundToNearest((double)roundto);
        }

        public static sbyte RoundToNearest(this double passednumber, sbyte roundto)
        {
            if (double.IsNaN(passednumber) || double.IsInfinity(passednumber))
            {
                throw new ArgumentOutOfRangeException("passednumber", "Can't round NaN or infinity to nearest signed byte");
            }

            return (sbyte)passednumber.RoundToNearest((double)roundto);
        }

        public static long RoundToNearest(this double passednumber, long roundto)
        {
            if (double.IsNaN(passednumber) || double.IsInfinity(passednumber))
            {
                throw new ArgumentOutOfRangeException("passednumber", "Can't round NaN or infinity to nearest long integer");
            }

            return (long)passednumber.RoundToNearest((double)roundto);
        }

        /// <summary>
        /// Rounds a double-precision floating-point value to a specified nearest increment. Rounds UP.
        /// </summary>
        /// <param name="passednumber">The double-precision floating-point value to be rounded.</param>
        /// <param name="roundto">The increment to round to.</param>
        /// <returns>The rounded double-precision floating-point value.</returns>
        public static double RoundUpToNearest(this double passednumber, double roundto)
        {
            if (double.IsNaN(passednumber) || double.IsInfinity(passednumber))
            {
                return passednumber;
            }

            if (double.IsNaN(roundto) || double.IsInfinity(roundto) || roundto <= 0.0)
            {
                throw new ArgumentOutOfRangeException("roundto", "must be greater than 0 and not NaN or inifinity");
            }

            //This method has a bug for floating point rounding because floating point rounding does not work for base 10 based rounding systems. Your decimals
            //have no meaning. For example 1.005 can never actually hold the value of 1.005 it will be 1.004999 because that value cannot be represented
            //in a system based on powers of 2.

            //This means that roundto values have harsh cutoffs that are not related to decimals. For example it may say that 1.505 should be rounded to 1.51 but
            //that will not work, because that floating point actually is not the same as that decimal 1.505. Because it is 1.5049999 to be rounded to 1.5

            //http://stackoverflow.com/questions/3710138/consistently-rounding-prices-at-the-penny-floarounding-floating-point-numbers-r
            //http://stackoverflow.com/questions/1920727/how-to-make-a-float-value-which-is-actually-in-decimal-to-be-rounded-off-which-i?rq=1
            double val = Math.Ceiling(passednumber / roundto) * roundto;

            //Concept here, make sure we only round to the roundto base provided. Added to resolve floating rounding issues mentioned above. Higher precision is replaced with 0's
            //No performance loss because Math.Round is significantly more resource intensive
            var roundtoSignificantPrecision = System.BitConverter.GetBytes(decimal.GetBits((decimal)roundto)[3])[2]; //http://msdn.microsoft.com/en-us/library/system.decimal.getbits.aspx

            return Math.Round(val, roundtoSignificantPrecision);
        }

        /// <summary>
        /// Rounds DOWN to the nearest integer.
        /// </summary>
        /// <param name="passednumber"></param>
        /// <returns></returns>
        public static int RoundDownTo(this double passednumber)
        {
            return RoundDownToNearest(passednumber, 1);
        }

        /// <summary>
        /// Rounds DOWN to the nearest increment.
        /// </summary>
        /// <param name="passednumber"></param>
        /// <param name="roundto"></param>
        /// <returns></returns>
        public static int RoundDownToNearest(this double passednumber, int roundto)
        {
            if (double.IsNaN(passednumber) || double.IsInfinity(passednumber))
            {
                throw new ArgumentOutOfRangeException("passednumber", "Can't round NaN or infinity to nearest integer");
            }

            return (int)passednumber.RoundDownToNearest((double)roundto);
        }

        /// <summary>
        /// Intentionally made it have the same signature as RoundUpToNearest(..)
        /// </summary>
        /// <example>
        /// Below is the logic for the roundableSlopeStep
        /// 0.17342 , Runnners Diff Gear Slope
        /// 0.1     , Round to nearest
        /// 162.15  , ChainDiameter
        /// 125     , slopestepmax
        /// 15      , RoundedTo increment we looking for step -15 to 15
        /// 
        /// 20      , Spindle Grease value minus min allowed 
        /// 1.6     , Hundredth of a grease change, For example 25% greased * 8 = 1.6B
        /// 
        /// </example>
        /// <param name="passednumber"></param>
        /// <param name="roundto"></param>
        /// <returns></returns>
        public static double RoundDownToNearest(this double passednumber, double roundto)
        {
            if (double.IsNaN(passednumber) || double.IsInfinity(passednumber))
            {
                return passednumber;
            }

            if (double.IsNaN(roundto) || double.IsInfinity(roundto) || roundto <= 0.0)
            {
                throw new ArgumentOutOfRangeException("roundto", "must be greater than 0 and not NaN or inifinity");
            }

            //This method has a bug for floating point rounding because floating point rounding does not work for base 10 based rounding systems. Your decimals
            //have no meaning. For example 1.005 can never actually hold the value of 1.005 it will be 1.004999 because that value cannot be represented
            //in a system based on powers of 2.

            //This means that roundto values have harsh cutoffs that are not related to decimals. For example it may say that 1.505 should be rounded to 1.51 but
            //that will not work, because that floating point actually is not the same as that decimal 1.505. Because it is 1.5049999 to be rounded to 1.5

            //http://stackoverflow.com/questions/3710138/consistently-rounding-prices-at-the-penny-floarounding-floating-point-numbers-r
            //http://stackoverflow.com/questions/1920727/how-to-make-a-float-value-which-is-actually-in-decimal-to-be-rounded-off-which-i?rq=1
            double val = Math.Floor(passednumber / roundto) * roundto;

            //Concept here, make sure we only round to the roundto base provided. Added to resolve floating rounding issues mentioned above. Higher precision is replaced with 0's
            //No performance loss because Math.Round is significantly more resource intensive
            var roundtoSignificantPrecision = System.BitConverter.GetBytes(decimal.GetBits((decimal)roundto)[3])[2]; //http://msdn.microsoft.com/en-us/library/system.decimal.getbits.aspx

            return Math.Round(val, roundtoSignificantPrecision);
        }

        /// <summary>
        /// Rounds a value to one significant digit.
        /// </summary>
        /// <param name="number">Number to round.</param>
        /// <returns>The closest value with one significant digit.</returns>
        public static double GetNicelyRounded(this double number)
        {
            if (number == 0)
                return 0;
            var sign = Math.Sign(number);
            number = Math.Abs(number);
            double exponent = Math.Floor(Math.Log10(number));
            double fraction = Math.Pow(10, exponent);

            number = Math.Round(number / fraction, MidpointRounding.AwayFromZero) * fraction;
            return number * sign;
        }

        /// <summary>
        /// Rounds a double to some number of significant digits
        /// </summary>
        /// <param name="passedNumber"></param>
        /// <param name="digits"></param>
        /// <returns></returns>
        public static double RoundToSignificant(this double passedNumber, int digits)
        {
            double result = passedNumber;
            if (passedNumber != 0 && !double.IsNaN(passedNumber) && !double.IsInfinity(passedNumber))
            {
                double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(passedNumber))) + 1);
                result = scale * Math.Round(passedNumber / scale, digits);
            }

            return result;
        }
        #endregion Rounding


        /// <summary>
        /// Try to parse a double in an invariant culture from string.
        /// </summary>
        /// <param name="toParse"></param>
        /// <param name="result"></param>
        /// <returns></returns>
        public static bool TryParseDoubleInvariant(this string toParse, out double result)
        {
            return double.TryParse(toParse, NumberStyles.Any, CultureInfo.InvariantCulture, out result) && !double.IsNaN(result) && !double.IsInfinity(result);
        }

        /// <summary>
        /// Returns the double with a lower bound on the returned value
        /// </summary>
        /// <param name="number"></param>
        /// <param name="lowerBound"></param>
        /// <returns></returns>
        public static double AtLeast(this double number, double lowerBound)
        {
            return Math.Max(number, lowerBound);
        }

        public static bool IsEven(this int value) => value % 2 == 0;

        /// <summary>
        /// A profile vector (X across, Y up) of the given length at a percent grade, measured outward: toward +X when
        /// left, else toward -X. VectorExtensions.VectorToGrade gives the grade back.
        /// </summary>
        public static Vector GradeToVector(this double gradePercent, double length, bool left)
        {
            var direction = new Vector(left ? 1 : -1, gradePercent / 100);
            direction.Normalize();
            return direction * length;
        }
    }
}
