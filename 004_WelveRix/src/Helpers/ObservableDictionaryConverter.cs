/*
 * Turns a bound ObservableDictionary<string,double> into a new List of its keys, in the
 * dictionary's enumeration order, for one-way display.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace WelveRix.Helpers
{
    [ValueConversion(typeof(ObservableDictionary<string,double>), typeof(ObservableDictionary<string, double>))]
    public class ObservableDictionaryConverter : IValueConverter
    {
        public static ObservableDictionaryConverter Instance { get; } = new ObservableDictionaryConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var obsDic = value as ObservableDictionary<string,double>;
            // Null, or any other type, yields null rather than an empty list.
            if (obsDic == null) return null;

            // ToList copies the keys, so later changes to the dictionary only show once the
            // binding runs the converter again.
            return obsDic.Select(r => r.Key)?.ToList();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
