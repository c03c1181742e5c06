/*
 * Shows an element only when a bound ObservableCollection<PolyRegion> has at least one region
 * whose IsDeleted is false. Otherwise it returns Collapsed, which hides the element and gives up
 * its layout space.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Collections.ObjectModel;
using System.Linq;
using System.Collections.Generic;
using CommonLib.HelperCode;
using MapLib;

namespace WelveRix.Helpers
{
    [ValueConversion(typeof(List<PolyRegion>), typeof(Visibility))]
    public class VisibleIfActiveRegions : IValueConverter
    {
        public static VisibleIfActiveRegions Exist { get; } = new VisibleIfActiveRegions();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Collapsed is the default, so null, an empty collection or one holding only deleted
            // regions all hide the element.
            var returnValue = Visibility.Collapsed;
            // The null check short-circuits before Where runs, so a null binding value just stays
            // Collapsed.
            if (value != null && (value as ObservableCollection<PolyRegion>).Where(r => r.IsDeleted == false).Any())
                returnValue = Visibility.Visible;

            return returnValue;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
