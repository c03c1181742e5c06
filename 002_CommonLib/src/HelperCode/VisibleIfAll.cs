/*
 * A multi-value converter that passes all bound values and a TrueIfAll mode to TrueIfAll.Convert.
 * It shows the element when that call returns true and collapses it otherwise.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace CommonLib.HelperCode {
	public class VisibleIfAll : IMultiValueConverter {
		internal readonly TrueIfAll.Mode _mode;

		/// <summary>
		/// These presets are created once and shared, except Or, which is expression-bodied and
		/// creates a new instance on each access.
		/// </summary>
		public static VisibleIfAll True { get; } = new VisibleIfAll(TrueIfAll.Mode.True);
		public static VisibleIfAll Or => new(TrueIfAll.Mode.HasTrue_AnyTrue_Or);

		public static VisibleIfAll False { get; } = new VisibleIfAll(TrueIfAll.Mode.False);

		public static VisibleIfAll NotTrue { get; } = new VisibleIfAll(TrueIfAll.Mode.NotTrue);

		public static VisibleIfAll NotFalse { get; } = new VisibleIfAll(TrueIfAll.Mode.NotFalse);

		public static VisibleIfAll Null { get; } = new VisibleIfAll(TrueIfAll.Mode.Null);

		public static VisibleIfAll NotNull { get; } = new VisibleIfAll(TrueIfAll.Mode.NotNull);

		public static VisibleIfAll NaN { get; } = new VisibleIfAll(TrueIfAll.Mode.NaN);
		public static VisibleIfAll NotNaN { get; } = new VisibleIfAll(TrueIfAll.Mode.NotNaN);

		/// <summary>
		/// Internal, so code outside this assembly can use only the presets.
		/// </summary>
		internal VisibleIfAll(TrueIfAll.Mode mode) {
			_mode = mode;
		}


		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			return TrueIfAll.Convert(values, _mode) ? Visibility.Visible : Visibility.Collapsed;
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) {
			throw new NotImplementedException();
		}
	}
}
