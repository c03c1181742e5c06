/*
 * Two multi-value converters pass all bound values and a TrueIfAll mode to TrueIfAll.Convert.
 * TrueIfAny returns that bool, and VisibleIfAny maps true to Visible and false to Collapsed.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace CommonLib.HelperCode {
	/// <summary> Find True OR ANY </summary>
	public class TrueIfAny : IMultiValueConverter {
		internal readonly TrueIfAll.Mode _mode;

		/// <summary>
		/// Expression-bodied, so each access creates a new converter instead of sharing one.
		/// </summary>
		public static TrueIfAny True => new(TrueIfAll.Mode.HasTrue_AnyTrue_Or);
		internal TrueIfAny(TrueIfAll.Mode mode) { _mode = mode; }


		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			return TrueIfAll.Convert(values, _mode);
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) {
			throw new NotImplementedException();
		}
	}


	public class VisibleIfAny : IMultiValueConverter {
		internal readonly TrueIfAll.Mode _mode;

		public static VisibleIfAny True => new(TrueIfAll.Mode.HasTrue_AnyTrue_Or);
		internal VisibleIfAny(TrueIfAll.Mode mode) { _mode = mode; }
		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			// Collapsed, unlike Hidden, gives up the element's layout space.
			return TrueIfAll.Convert(values, _mode) ? Visibility.Visible : Visibility.Collapsed;
		}
		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) {
			throw new NotImplementedException();
		}
	}
}
