/*
 * Gives a plot minimum width of 300 when TrueIf.EqualTo.Convert reports a match between the bound
 * value and the converter parameter, and 0 otherwise.
 */
using System;
using System.Globalization;
using System.Windows.Data;
using CommonLib.HelperCode;

namespace WelveRix.Helpers
{
    [ValueConversion(typeof(object), typeof(double))]
    public class TractorElevationPlotMinWidth : IValueConverter
    {
        public static TractorElevationPlotMinWidth Converter { get; } = new TractorElevationPlotMinWidth();

        /// <summary>
        /// This is the same test as the maximum-width converter, with 300 in place of 800.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => TrueIf.EqualTo.Convert(value, parameter) ? 300d : 0d;

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
