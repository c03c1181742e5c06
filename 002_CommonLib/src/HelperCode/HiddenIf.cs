/*
 * Maps a TrueIf result to visibility for WPF bindings. True gives Hidden, which keeps the
 * element's layout space, and false gives Visible. The private constructor means only the four
 * shared presets can be used, and each one wraps a TrueIf instance.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace CommonLib.HelperCode {
	[ValueConversion(typeof(object), typeof(Visibility))]
	public class HiddenIf : IValueConverter {
		public static HiddenIf NotEqualTo { get; } = new(TrueIf.NotEqualTo);
		public static HiddenIf IsTrue { get; } = new(TrueIf.IsTrue);
		public static HiddenIf LessThan { get; } = new(TrueIf.LesserThan);
		public static HiddenIf NumberIsNaN { get; } = new(TrueIf.NumberIsNaN);

		private readonly TrueIf _converter;

		private HiddenIf(TrueIf converter) {
			_converter = converter;
		}

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			return _converter.Convert(value, parameter) ? Visibility.Hidden : Visibility.Visible;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			throw new NotImplementedException();
		}
	}
}
