using System;
using System.Windows;
using System.Windows.Data;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Converter that divides the value by the binding parameter and multiplies it back
    /// </summary>
    [ValueConversion(typeof(double), typeof(double))]
    public class DividerConverter : IValueConverter
    {
        /// <summary>
        /// Converter getter to call the converter inline in XAML
        /// </summary>
        public static DividerConverter Instance { get; } = new DividerConverter();

        #region IValueConverter

        /// <summary>
        /// Converting the value
        /// </summary>
        /// <param name="value"></param>
        /// <param name="targetType"></param>
        /// <param name="parameter"></param>
        /// <param name="culture"></param>
        /// <returns></returns>
        public object Convert(
            object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value is double ? System.Convert.ToDouble(value) / System.Convert.ToDouble(parameter) : 0;
        }
        /// <summary>
        /// The back covert delegate
        /// </summary>
        /// <param name="value">value passed in the binding</param>
        /// <param name="targetType"> target type passed</param>
        /// <param name="parameter">object passed in the binding param</param>
        /// <param name="culture">culture of the binding </param>
        /// <returns>object</returns>
        public object ConvertBack(
            object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            //model when value is string, morph it to double and return
            if (!(value is string fromString))
            {
                return value;
            }

            //if the value is an empty string, return 0 
            if (fromString.Equals(string.Empty))
            {
                return 0;
            }

            //collapse repeated dots, e.g. ..123
            switch (string.IsNullOrEmpty(fromString))
            {
                case false:
                {
                    var separator = (culture ?? System.Globalization.CultureInfo.CurrentCulture).NumberFormat.NumberDecimalSeparator;
                    while (fromString.Contains(separator + separator))
                    {
                        fromString = fromString.Replace(separator + separator, separator);
                    }

                    //leave the source untouched while the number is still being typed
                    if (fromString.EndsWith(separator) || fromString.Equals("-0") || fromString.Equals("-"))
                    {
                        return Binding.DoNothing;
                    }

                    //try for a double TryParse
                    if(double.TryParse(fromString, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, culture, out var tempResult))
                    {
                        return tempResult * System.Convert.ToDouble(parameter);
                    }
                    break;
                }
            }

            return Binding.DoNothing;
        }
        #endregion
    }
}
