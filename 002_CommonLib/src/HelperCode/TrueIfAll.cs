using System;
using System.Linq;
using System.Windows.Data;

namespace CommonLib.HelperCode {
	/// <summary> Find True AND ALL (or, by mode, any true / all false / all null / all NaN ...) </summary>
	public class TrueIfAll : IMultiValueConverter {
		public enum Mode {
			True,
			HasTrue_AnyTrue_Or,
			False,
			NotTrue,
			NotFalse,
			Null,
			NotNull,
			NaN,
			NotNaN
		}

		internal readonly Mode _mode;

		internal TrueIfAll(Mode mode) { _mode = mode; }

		public static bool Convert(object[] values, Mode mode) {
			if (values == null || values.Length == 0)
				return false;

			switch (mode) {
				case Mode.True:
					return values.All(v => ConverterHelpers.getBool(v) == true);
				case Mode.HasTrue_AnyTrue_Or:
					return values.Any(v => ConverterHelpers.getBool(v) == true);
				case Mode.False:
					return values.All(v => ConverterHelpers.getBool(v) == false);
				case Mode.NotTrue:
					return values.All(v => ConverterHelpers.getBool(v) != true);
				case Mode.NotFalse:
					return values.All(v => ConverterHelpers.getBool(v) != false);
				case Mode.Null:
					return values.All(v => v == null);
				case Mode.NotNull:
					return values.All(v => v != null);
				case Mode.NaN:
					return values.All(v => ConverterHelpers.getDouble(v) is double d && double.IsNaN(d));
				case Mode.NotNaN:
					return values.All(v => !(ConverterHelpers.getDouble(v) is double d && double.IsNaN(d)));
				default:
					throw new NotImplementedException();
			}
		}

		public object Convert(object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			return Convert(values, _mode);
		}

		public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture) {
			throw new NotImplementedException();
		}
	}
}
