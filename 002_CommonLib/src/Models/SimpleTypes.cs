/*
 * Defines an exception that telemetry always reports as handled, plus small angle value types. Two
 * of them pack an angle into one double: degrees with decimal minutes as DDMM.m, and degrees,
 * minutes and seconds as DDD.MMSS. Implicit conversions move these to and from double.
 */
using System;
using System.Globalization;

namespace CommonLib.Models
{
    /// <summary>
    /// Telemetry.TrackException forces isHandled to true for this type, so throwing it marks an
    /// error as expected rather than a crash.
    /// </summary>
    [Serializable]
    public class ExceptionTelemetryIgnored : Exception
    {
        public ExceptionTelemetryIgnored()
        {
        }

        public ExceptionTelemetryIgnored(string message)
            : base(message)
        {
        }

        public ExceptionTelemetryIgnored(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected ExceptionTelemetryIgnored(System.Runtime.Serialization.SerializationInfo info,
            System.Runtime.Serialization.StreamingContext context)
            : base(info, context)
        {
        }
    }

    public struct DegreesMinutes
    {
        public int Degrees;
        public double Minutes;

        /// <summary>
        /// Packs into DDMM.m as degrees times 100 plus minutes, signed by Degrees; for example
        /// Degrees -12 and Minutes 30.5 give -1230.5.
        /// </summary>
        public double Formatted
        {
            get
            {
                int sign = Degrees < 0 ? -1 : 1;
                return (Math.Abs(Degrees) * 100 + Minutes) * sign;
            }
        }

        public override string ToString()
        {
            return ToString(CultureInfo.InvariantCulture);
        }

        public string ToString(IFormatProvider provider)
        {
            // A minus on either part gives one leading minus over absolute values, and minutes are
            // padded to two digits, so Degrees 3 with Minutes 5 prints 305, not 35.
            if (Degrees < 0 || Minutes < 0)
                return string.Format(provider, "-{0}{1:00.#}", Math.Abs(Degrees), Math.Abs(Minutes));

            return string.Format(provider, "{0}{1:00.#}", Math.Abs(Degrees), Minutes);
        }

        public static implicit operator double(DegreesMinutes dm)
        {
            return dm.Formatted;
        }

        public static implicit operator DegreesMinutes(double dm)
        {
            var result = new DegreesMinutes();
            int sign = Math.Sign(dm);
            // Degrees is the hundreds part of the magnitude with the input's sign: -1230.5 gives
            // 12.305, floored to 12, so -12, and minutes become Abs(-1230.5 + 1200) = 30.5.
            result.Degrees = (int)Math.Floor(Math.Abs(dm / 100)) * sign;
            // under one degree the minus stays on the minutes
            result.Minutes = result.Degrees == 0 ? dm : Math.Abs(dm - result.Degrees * 100);

            return result;
        }
    }

    public struct DegreesMinutesSeconds
    {
        public int Degrees;
        public int Minutes;
        public double Seconds;

        public string Formatted
        {
            get
            {
                // Interpolation uses the current culture, so the seconds' decimal separator
                // follows machine settings; seconds always show three decimals.
                return $"{Degrees} {Minutes} {Seconds:F3}";
            }
        }

        public static implicit operator string(DegreesMinutesSeconds dm)
        {
            return dm.Formatted;
        }
    }

    public struct DecimalDegrees
    {
        public DecimalDegrees(double value)
        {
            Value = value;
        }
        public double Value;
        public static implicit operator double(DecimalDegrees dd)
        {
            return dd.Value;
        }
        public static implicit operator DecimalDegrees(double dd)
        {
            return new DecimalDegrees(dd);
        }
    }

    public struct TopconDegreesMinutesSeconds
    {
        public int Degrees;
        public int Minutes;
        public double Seconds;

        public double Formatted
        {
            get
            {
                // Packs into DDD.MMSS with the sign taken from Degrees only: Degrees -12, Minutes
                // 34, Seconds 56.7 give -(12 + 0.34 + 0.00567) = -12.34567.
                return (Degrees < 0 ? -1 : 1) * (Math.Abs(Degrees) + Minutes / 100.0 + Seconds / 100.0 / 100.0);
            }
        }

        public static implicit operator double(TopconDegreesMinutesSeconds dms)
        {
            return dms.Formatted;
        }
        public static implicit operator TopconDegreesMinutesSeconds(double topconDms)
        {
            int sign = Math.Sign(topconDms);
            topconDms = Math.Abs(topconDms);
            // Unpacks by peeling two decimal digits at a time: 12.34567 gives degrees 12, then
            // 34.567 gives minutes 34, then the remainder times 100 leaves seconds near 56.7; the
            // sign goes back on the degrees only.
            int topconDegrees = (int)Math.Floor(topconDms) * sign;
            topconDms = (topconDms - topconDegrees * sign) * 100;
            int topconMinutes = (int)Math.Floor(topconDms);
            topconDms = (topconDms - topconMinutes) * 100;
            var topconSeconds = topconDms;
            return new CommonLib.Models.TopconDegreesMinutesSeconds
            {
                Degrees = topconDegrees,
                Minutes = topconMinutes,
                Seconds = topconSeconds,
            };
        }
    }
}
