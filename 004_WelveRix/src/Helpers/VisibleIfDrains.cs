/*
 * Gives each drain kind a Visibility converter by wrapping the matching TrueIfDrains instance and
 * mapping true to Visible and false to Collapsed. The five statics reuse the TrueIfDrains statics
 * of the same name. The public constructor also lets other code wrap any TrueIfDrains.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Collections.Generic;
using CommonLib.HelperCode;
using MapLib;

namespace WelveRix.Helpers
{
	/// <summary>
	///  Visible if at least one drain of the selected kind
	/// </summary>
    [ValueConversion(typeof(List<DrainLine>), typeof(Visibility))]
    public class VisibleIfDrains : IValueConverter
    {
        /// <summary>
        /// Reading TrueIfDrains.HasAutoDrains here runs that class's static initializer first, so
        /// the wrapped instance exists before it is stored.
        /// </summary>
        public static VisibleIfDrains HasAutoDrains { get; } = new VisibleIfDrains(TrueIfDrains.HasAutoDrains);
        public static VisibleIfDrains HasRealDrains { get; } = new VisibleIfDrains(TrueIfDrains.HasRealDrains);
	    public static VisibleIfDrains HasPatternDrains { get; } = new VisibleIfDrains(TrueIfDrains.HasPatternDrains);
	    public static VisibleIfDrains HasManualDrains { get; } = new VisibleIfDrains(TrueIfDrains.HasManualDrains);
	    public static VisibleIfDrains HasTerraceDrains { get; } = new VisibleIfDrains(TrueIfDrains.HasTerraceDrains);

        /// <summary>
        /// The wrapped converter alone decides which drain kind is checked.
        /// </summary>
        private readonly TrueIfDrains _trueIf;
        public VisibleIfDrains(TrueIfDrains trueIf)
        {
            _trueIf = trueIf;
        }

        /// <summary>
        /// The unboxing cast relies on TrueIfDrains.Convert returning a boxed bool on every path.
        /// For example, a collection with no matching drains gives false and so Collapsed.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) => (bool)_trueIf.Convert(value, targetType, parameter, culture)
            ? Visibility.Visible
            : Visibility.Collapsed;


        /// <summary>
        /// This converter is one-way, the same as the wrapped TrueIfDrains.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
