using System;
using System.Collections;
using System.Globalization;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Reads the loosely typed values that bindings hand to converters (boxed numbers, strings from XAML, enums).
    /// Each getter returns null when the value can't be read as the wanted type.
    /// </summary>
    public static class ConverterHelpers
    {
        public static bool? getBool(this object value)
        {
            switch (value)
            {
                case null: return null;
                case bool b: return b;
                case string s: return bool.TryParse(s.Trim(), out var parsed) ? parsed : null;
                case Permission p: return p == Permission.Enabled;
                default:
                    var d = getDouble(value);
                    return d.HasValue ? d.Value != 0 : null;
            }
        }

        public static double? getDouble(this object value, IFormatProvider provider = null)
        {
            switch (value)
            {
                case null: return null;
                case double d: return d;
                case string s:
                    return double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, provider ?? CultureInfo.CurrentCulture, out var parsed) ? parsed : null;
                case Enum e: return System.Convert.ToDouble(e, CultureInfo.InvariantCulture);
                case IConvertible c:
                    try { return c.ToDouble(provider ?? CultureInfo.CurrentCulture); }
                    catch (Exception ex) when (ex is FormatException || ex is InvalidCastException || ex is OverflowException) { return null; }
                default: return null;
            }
        }

        public static int? getInt(this object value)
        {
            switch (value)
            {
                case null: return null;
                case int i: return i;
                case string s: return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;
                default:
                    var d = getDouble(value, CultureInfo.InvariantCulture);
                    return d.HasValue && !double.IsNaN(d.Value) && Math.Abs(d.Value) <= int.MaxValue ? (int)d.Value : null;
            }
        }

        public static DateTime? getDateTime(this object value)
        {
            switch (value)
            {
                case null: return null;
                case DateTime d: return d;
                case string s: return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed) ? parsed : null;
                default: return null;
            }
        }

        public static string getStringUpperCase(this object value)
        {
            return value?.ToString().ToUpperInvariant();
        }

        public static IEnumerable getEnumerable(this object value)
        {
            // a string is enumerable (of chars) but a binding means it as one value
            return value is string ? null : value as IEnumerable;
        }

        /// <summary> Boxes a converted double as the type the binding target wants. </summary>
        public static object SetReturnType(this double value, Type targetType)
        {
            if (targetType == null || targetType == typeof(object) || targetType == typeof(double))
                return value;
            if (targetType == typeof(string))
                return value.ToString(CultureInfo.CurrentCulture);
            var underlying = Nullable.GetUnderlyingType(targetType) ?? targetType;
            return System.Convert.ChangeType(value, underlying, CultureInfo.CurrentCulture);
        }
    }
}
