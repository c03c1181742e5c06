using System;
using System.Globalization;
using System.Windows.Data;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Converters from square meters to an area unit: ChosenAreaUnits takes the unit from its parameter
    /// (an AreaTypes) or, without one, from MeasurementSettings; ConvertBack turns the value back into square meters.
    /// </summary>
    public class SquareMeters2 : IValueConverter
    {
        public static SquareMeters2 ChosenAreaUnits { get; } = new SquareMeters2();

        private static AreaTypes areaType(object parameter) =>
            parameter is AreaTypes areaType ? areaType : MeasurementSettings.Instance.AreaType;

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var squareMeters = value.getDouble(culture);
            if (!squareMeters.HasValue)
                return value;
            return Units.SquareMeters2(areaType(parameter), squareMeters.Value);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var area = value.getDouble(culture);
            if (!area.HasValue)
                return Binding.DoNothing;
            return Units.AnyAreaUnits2SquareMeters(areaType(parameter), area.Value).SetReturnType(targetType);
        }
    }
}
