/*
 * Three WPF value converters each narrow a sequence of DrainLine values to one kind of drain
 * (auto, pattern or manual) by testing that kind's flag. Each class has a shared static Instance
 * for use in bindings. Convert builds a new List on every call, so the bound target gets a
 * snapshot. ConvertBack throws, so these converters only work in one-way bindings.
 */
using System.Collections.Generic;
using CommonLib.HelperCode;
using MapLib;
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace WelveRix.Helpers
{
    [ValueConversion(typeof(List<DrainLine>), typeof(List<DrainLine>))]
    public class AutoDrainConverter : IValueConverter
    {
        public static AutoDrainConverter Instance { get; } = new AutoDrainConverter();

        /// <summary>
        /// Null elements are dropped because r?.IsAutodrain gives null, which is not == true. A
        /// null value, or one that is not an IEnumerable&lt;DrainLine&gt;, gives an empty list
        /// rather than null.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value as IEnumerable<DrainLine>)?.Where(r => r?.IsAutodrain == true).ToList() ?? new List<DrainLine>();


        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A two-way binding that pushes a value back through this converter ends here with an
            // exception.
            throw new NotImplementedException();
        }
    }

    [ValueConversion(typeof(List<DrainLine>), typeof(List<DrainLine>))]
    public class PatternDrainConverter : IValueConverter
    {
        public static PatternDrainConverter Instance { get; } = new PatternDrainConverter();

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
            (value as IEnumerable<DrainLine>)?.Where(r => r?.IsPatternDrain == true).ToList() ?? new List<DrainLine>();

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }



	[ValueConversion(typeof(List<DrainLine>), typeof(List<DrainLine>))]
	public class ManualDrainConverter : IValueConverter
	{
		public static ManualDrainConverter Instance { get; } = new ManualDrainConverter();

		/// <summary>
		/// This filters on IsManualDrain with the same null and wrong-type handling as the other
		/// two converters.
		/// </summary>
		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (value as IEnumerable<DrainLine>)?.Where(r => r?.IsManualDrain == true).ToList() ?? new List<DrainLine>();

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
