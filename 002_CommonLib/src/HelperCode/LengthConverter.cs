using System;
using System.Linq;

namespace CommonLib.HelperCode
{
    /// <summary> Formats lengths given in meters in the chosen length unit (as AreaConverter does for areas). </summary>
    public static class LengthConverter
    {
        public static string MetersTo(double valueInMeters, int decimalPlaces = 2, bool fixedPrecision = false, bool showThousandsSeparator = true, bool showPlusSign = false, LengthTypes? units = null, bool showUnits = false)
        {
            LengthTypes newUnits = units ?? MeasurementSettings.Instance.LengthType;
            double valueInNewUnits = Units.Meters2(newUnits, valueInMeters);

            // decimalPlaces are for meters: smaller units need fewer of them
            switch (newUnits)
            {
                case LengthTypes.Millimeters: decimalPlaces -= 3; break;
                case LengthTypes.Centimeters: decimalPlaces -= 2; break;
                case LengthTypes.Inches: decimalPlaces -= 1; break;
            }
            decimalPlaces = Math.Max(0, decimalPlaces);

            string format = (showThousandsSeparator ? "#,##0" : "0") + "." + string.Join("", Enumerable.Repeat(fixedPrecision ? "0" : "#", decimalPlaces));
            if (showUnits)
                format += Units.LengthUnitAbbreviation(newUnits);
            if (showPlusSign)
                format = "+" + format + ";" + "-" + format + ";" + format;
            return valueInNewUnits.ToString(format);
        }
    }
}
