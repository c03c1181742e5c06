/*
 * Converters for WPF bindings. Most test whether a surface layer key, named by the converter
 * parameter as an enum member name, is in a bound collection of layer keys, and turn the answer
 * into a bool or a Visibility. The bool and Visible variants delegate to
 * DictionaryObjectExists.Instance, so they parse and check in the same way. A separate converter
 * filters regions down to the non-deleted ones and can put a placeholder entry first. All of them
 * are one-way: ConvertBack throws. The static Instance properties let XAML reuse a single object.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Data;
using System.Collections.ObjectModel;
using System.Windows;
using MapLib;
using MapLib.Models;

namespace WelveRix.Helpers
{
    [ValueConversion(typeof(ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>), typeof(bool))]
    public class DictionaryObjectExists : System.Windows.Data.IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Enum.Parse is case-sensitive here; a parameter that names no member throws
            // ArgumentException, and a null parameter throws before parsing.
            var obj = (SurfaceLayerTypesV2)Enum.Parse(typeof(SurfaceLayerTypesV2), parameter.ToString());
            // A value that does not implement ICollection<SurfaceLayerTypesV2>, including null,
            // gives false instead of throwing.
            return value is not ICollection<SurfaceLayerTypesV2> dictionary ? false : dictionary.Contains(obj);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException("ConvertBack");
        }

        public static DictionaryObjectExists Instance { get; } = new DictionaryObjectExists();
    }

    [ValueConversion(typeof(ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>), typeof(Visibility))]
    public class TrueIfDictionaryObjectExists : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The bool from DictionaryObjectExists is returned unchanged.
            return (bool)DictionaryObjectExists.Instance.Convert(value, targetType, parameter, culture) ? true : false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public static TrueIfDictionaryObjectExists Instance { get; } = new TrueIfDictionaryObjectExists();
    }

    [ValueConversion(typeof(ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>), typeof(Visibility))]
    public class VisibleIfDictionaryObjectExists : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // False maps to Collapsed, not Hidden, so the element also gives up its layout space.
            return (bool)DictionaryObjectExists.Instance.Convert(value, targetType, parameter, culture) == true ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public static VisibleIfDictionaryObjectExists Instance { get; } = new VisibleIfDictionaryObjectExists();
    }

    [ValueConversion(typeof(ObservableDictionaryCloneable<SurfaceLayerTypesV2, RasterStoreFast>), typeof(Visibility))]
    public class VisibleIfDictionaryObjectNotExists : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var obj = (SurfaceLayerTypesV2)Enum.Parse(typeof(SurfaceLayerTypesV2), parameter.ToString());
            // The inverse of the Visible converter: a value that is not a key collection also
            // shows the element, so it stays visible while nothing is bound.
            return value is not ICollection<SurfaceLayerTypesV2> dictionary ? Visibility.Visible : !dictionary.Contains(obj) ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public static VisibleIfDictionaryObjectNotExists Instance { get; } = new VisibleIfDictionaryObjectNotExists();
    }

    /// <summary>
    /// Converts a collection of regions to a list of the regions that are not deleted, optionally headed by a whole-field or all-regions entry.
    /// </summary>
    [ValueConversion(typeof(List<PolyRegion>), typeof(List<PolyRegion>))]
    public class ActiveRegionsConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool addWholeFieldOrAll = false;
            if (parameter is not null)
            {
                try
                {
                    // bool.Parse accepts "true" or "false" in any case. Any other text throws, the
                    // throw is ignored, and the flag stays false so the text is checked against
                    // the names below.
                    addWholeFieldOrAll = bool.Parse(parameter.ToString());
                }
                catch { }
            }

            int createdIndex = -1;
            // A parameter of "true" skips the name check and keeps the default placeholder Id of
            // -1, the same as "WHOLE_FIELD".
            if (!addWholeFieldOrAll && parameter != null && parameter.ToString()?.Any() == true)
            {
                switch (parameter.ToString())
                {
                    case "WHOLE_FIELD":
                        createdIndex = -1;
                        addWholeFieldOrAll = true;
                        break;
                    case "ALL_REGIONS":
                        // Any other text leaves the flag false, so no placeholder is added.
                        createdIndex = -2147483647;
                        addWholeFieldOrAll = true;
                        break;
                    default:
                        break;
                }
            }

            // Only an ObservableCollection<PolyRegion> is filtered. Any other value, including a
            // List<PolyRegion> or null, gives an empty list, and each call returns a new list.
            var list = (value is ObservableCollection<PolyRegion> regions ? regions.Where(r => r.IsDeleted == false)?.ToList() : null) ?? new List<PolyRegion>();

            if (addWholeFieldOrAll)
            {
                // The placeholder is a new region with only UserFriendlyId set, inserted first so
                // that it heads the list.
                var med = new PolyRegion { UserFriendlyId = createdIndex};
                list.Insert(0, med);
            }

            return list;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        public static ActiveRegionsConverter Instance { get; } = new ActiveRegionsConverter();
    }

    /// <summary>An enum's values for a list, each value once (Enum.GetValues repeats a value for each of its aliases).</summary>
    public static class EnumValues
    {
        public static object[] GetValues(Type enumType) => Enum.GetValues(enumType).Cast<object>().Distinct().ToArray();
    }
}
