/*
 * Argument guard helpers that throw ArgumentNullException or ArgumentOutOfRangeException carrying
 * the parameter name and an optional message. The numeric overload builds translated messages that
 * include the offending value and the bound it broke. Because the class derives from RunWith,
 * RunWith's static helpers can also be called through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NGettext.Wpf;

namespace CommonLib.HelperCode
{
    public class ExceptionHelper : RunWith
    {
        public static void ThrowIfArgNull<T>(T argument, string name, string message = null)
        {
            if (argument == null)
                throw new ArgumentNullException(name, message);
        }

        public static void ThrowIfArgNullOrEmpty<T>(IEnumerable<T> collection, string name, string message = null)
        {
            ThrowIfArgNull(collection, name, message);
            // This runs after the null check, so only an empty sequence reaches this throw; Any()
            // pulls the first element of a lazy sequence.
            if (collection?.Any() != true)
            {
                throw new ArgumentOutOfRangeException(name, message);
            }
        }

        public static void ThrowIfArgOutOfRange(bool isOutOfRange, string name, string message = null)
        {
            if (isOutOfRange)
            {
                throw new ArgumentOutOfRangeException(name, message);
            }
        }

        public static void ThrowIfArgOutOfRange(double val, string name, double min = double.NegativeInfinity, double max = double.PositiveInfinity, bool allowInfinity = true, bool allowNaN = false, string message = null) 
        {
            // A caller's message replaces the translated prefix and should contain {0}, where the
            // detail text is inserted; without {0} the detail is dropped.
            string getMsg() => message ?? Translation._("Argument out of range") + ": {0}";
            // Checks run in the order NaN, infinity, min, max. With allowInfinity left true,
            // infinity still fails a finite bound: val = +∞ with max = 10 fails the max check.
            // Example: val 5, min 0, max 3 gives the too-big message ending in (5>3).
            if (double.IsNaN(val))
            {
                if (allowNaN)
                    return;
                throw new ArgumentOutOfRangeException(name, string.Format(getMsg(), Translation._("{0} is NaN (not a number)", name)));
            }

            if (!allowInfinity && double.IsInfinity(val))
            {
                throw new ArgumentOutOfRangeException(name, string.Format(getMsg(), Translation._("{0} is infinity {1}", name, $"({val})")));
            }

            if (val < min)
            {
                throw new ArgumentOutOfRangeException(name, string.Format(getMsg(), Translation._("{0} is too small {1}", name, $"({val}<{min})")));
            }

            if (val > max)
            {
                throw new ArgumentOutOfRangeException(name, string.Format(getMsg(), Translation._("{0} is too big {1}", name, $"({val}>{max})")));
            }
        }
    }
}
