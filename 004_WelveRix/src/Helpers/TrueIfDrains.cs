/*
 * Reports whether a bound ObservableCollection<DrainLine> holds at least one drain of a single
 * kind. A private Mode set at construction chooses the kind. The constructor is private, so the
 * five static instances are the only ones, and bindings pick one per kind. Convert stops at the
 * first matching drain through Any and returns true. Otherwise it returns false, including for
 * null or any other collection type such as a List<DrainLine>. The result is always a boxed bool,
 * which VisibleIfDrains relies on.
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
	/// <summary>
	///  True if at least one drain of the selected kind
	/// </summary>
    [ValueConversion(typeof(List<DrainLine>), typeof(bool))]
    public class TrueIfDrains : IValueConverter
    {
		/// <summary>
		/// RealDrain is tested against the IsDrivenDrain flag, not a flag of its own name.
		/// </summary>
		private enum Mode {ManualDrain, PatternDrain, AutoDrain, RealDrain, TerraceDrain}
	    private readonly Mode _mode;

        public static TrueIfDrains HasAutoDrains { get; } = new TrueIfDrains(Mode.AutoDrain);

        public static TrueIfDrains HasRealDrains { get; } = new TrueIfDrains(Mode.RealDrain);

	    public static TrueIfDrains HasPatternDrains { get; } = new TrueIfDrains(Mode.PatternDrain);

	    public static TrueIfDrains HasManualDrains { get; } = new TrueIfDrains(Mode.ManualDrain);
	    
		public static TrueIfDrains HasTerraceDrains { get; } = new TrueIfDrains(Mode.TerraceDrain);

	    private TrueIfDrains(Mode mode)
	    {
		    _mode = mode;
	    }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // This if has no braces, so it controls the whole switch. A value that is not an
            // ObservableCollection<DrainLine> skips straight to return false.
            if (value is ObservableCollection<DrainLine> drains)

                switch (_mode)
                {
	                case Mode.AutoDrain:
		                if (drains.Any(drain => drain.IsAutodrain))
			                return true;
						// Leaving the switch through break reaches the shared return false below.
						break;
	                case Mode.PatternDrain:
		                if (drains.Any(drain => drain.IsPatternDrain))
			                return true;
						break;

	                case Mode.ManualDrain:
		                if (drains.Any(drain => drain.IsManualDrain))
			                return true;

		                break;
	                case Mode.TerraceDrain:
		                if (drains.Any(drain => drain.IsTerraceDrain))
			                return true;

		                break;

	                case Mode.RealDrain:
		                // RealDrain counts drains with IsDrivenDrain set.
		                if (drains.Any(drain => drain.IsDrivenDrain))
			                return true;

		                break;
                }

            // This is reached for no match, an empty collection, or a value of the wrong type.
            return false;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotImplementedException();
    }
}
