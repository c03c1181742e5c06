/*
 * Turns a numeric level into a bar brush in four bands: above 75 is green, above 50 gold, above 25
 * dark orange, and anything else red.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
namespace WelveRix.Helpers
{
    [ValueConversion(typeof(object), typeof(SolidColorBrush))]
    public class BatteryBarColor : IValueConverter
    {
        public static BatteryBarColor Converter { get; } = new BatteryBarColor();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The value is parsed from its text using the current culture, not the culture
            // argument. Null, unparseable or NaN input falls back to green, the same as a full
            // level.
            if (!double.TryParse(value?.ToString(), out var amt) || double.IsNaN(amt))
                return new SolidColorBrush(Colors.Green);

            // The bounds are strict, so 75 itself is gold, 50 is dark orange, and 25 or any
            // negative value is red.
            if (amt > 75)
                return new SolidColorBrush(Colors.Green);

            if (amt > 50)
                return new SolidColorBrush(Colors.Gold);

            if (amt > 25)
                return new SolidColorBrush(Colors.DarkOrange);

            return new SolidColorBrush(Colors.Red);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // ConvertBack ignores the value and reads the enum member name from the parameter.
            if (!(parameter is string parameterString))
                return DependencyProperty.UnsetValue;

            return Enum.Parse(targetType, parameterString);
        }
    }
}
