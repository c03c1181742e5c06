using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Converter that changes a value to its absolute (un-signed) value
    /// </summary>
    [ValueConversion(typeof(double), typeof(double))]
    public class Absolute : IValueConverter
    {
        #region instance of the converter
        /// <summary>
        /// Converter getter to call the converter inline in XAML
        /// </summary>
        public static Absolute Converter { get; } = new Absolute();

        #endregion

        #region IValueConverter

        public object Convert(
            object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if(value is double doubleValue)
            {
                //Just return the absolute (un-signed) value
                return Math.Abs(doubleValue);
            }

            if (value is int intValue)
            {
                //Just return the absolute (un-signed) value
                return Math.Abs(intValue);
            }

            return 0;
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
            //model when value is double, morph it to absolute and return
            if (value is double double_value)
            {
                //Just return the absolute (un-signed) value
                return Math.Abs(double_value);
            }

            //model when value is int, morph it to absolute and return
            if (value is int int_value)
            {
                //Just return the absolute (un-signed) value
                return Math.Abs(int_value);
            }

            //model when value is long, morph it to absolute and return
            if (value is long long_value)
            {
                //Just return the absolute (un-signed) value
                return Math.Abs(long_value);
            }

            //model when value is byte, morph it to absolute and return
            if (value is byte byte_value)
            {
                //Just return the absolute (un-signed) value
                return Math.Abs(byte_value);
            }

            //model when value is float, morph it to absolute and return
            if (value is float float_value)
            {
                //Just return the absolute (un-signed) value
                return Math.Abs(float_value);
            }

            //model when value is short, morph it to absolute and return
            if (value is short short_value)
            {
                //Just return the absolute (un-signed) value
                return Math.Abs(short_value);
            }

            //any other value that is not a string is returned as it is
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
                    while (fromString.Contains(".."))
                    {
                        fromString = fromString.Replace("..", ".");
                    }

                    //leave the source untouched while the number is still being typed
                    if (fromString.EndsWith(".") || fromString.Equals("-0") || fromString.Equals("-"))
                    {
                        return Binding.DoNothing;
                    }

                    //try for a double TryParse
                    if(double.TryParse(fromString, out var tempResult))
                    {
                        return Math.Abs(tempResult);
                    }
                    break;
                }
            }

            return Binding.DoNothing;
        }
        #endregion
    }   
}
