/*
 * Converts a TabItem into its one-based position within the items control that owns it, for
 * display; converting back leaves the source unset.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace CommonLib.HelperCode
{
    public class Tab2Index : IValueConverter
    {
        /// <summary>
        /// Converter getter to call the converter inline in XAML
        /// </summary>
        public static Tab2Index Converter { get; } = new Tab2Index();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var item = value as TabItem;

            // ItemsControlFromItemContainer finds the owner, and IndexFromContainer returns -1 for
            // an unknown container, which is shown as 0.
            var tc = ItemsControl.ItemsControlFromItemContainer(item);
            return tc.ItemContainerGenerator.IndexFromContainer(item) + 1;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return DependencyProperty.UnsetValue;
        }
    }
}
