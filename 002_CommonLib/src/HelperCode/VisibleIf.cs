/*
 * Maps a TrueIf result to visibility for WPF bindings. Each preset wraps a shared TrueIf instance,
 * and Convert asks it for a bool using the binding's value and parameter. On true it returns
 * Visible; on false it returns Hidden for the HideIfFalse preset and Collapsed for all others.
 * Some presets are aliases over the same TrueIf instance.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace CommonLib.HelperCode {
	/// <summary> Used principaly with permissions. can be used to set a Control or other Visable/Hideable to its mode
	/// </summary>
	[ValueConversion(typeof(object), typeof(Visibility))]
	public class VisibleIf : IValueConverter {
		public static VisibleIf IsFalse { get; } = new(TrueIf.IsFalse);

		public static VisibleIf IsTrue { get; } = new(TrueIf.IsTrue);

		public static VisibleIf PermissionIsEnabled { get; } = new(TrueIf.PermissionIsEnabled);

		public static VisibleIf PermissionIsDisabled { get; } = new(TrueIf.PermissionIsDisabled);

		public static VisibleIf PermissionIsHidden { get; } = new(TrueIf.PermissionIsHidden);

		public static VisibleIf EqualTo { get; } = new(TrueIf.EqualTo);

		public static VisibleIf NotEqualTo { get; } = new(TrueIf.NotEqualTo);

		public static VisibleIf NotEqualToAll { get; } = new(TrueIf.NotEqualToAll);

		/// <summary>
		/// TrueIf has no static property for HideIfFalse, so this preset builds its own through the
		/// internal constructor. Its condition is evaluated like BooleanIsTrue.
		/// </summary>
		public static VisibleIf HideIfFalse { get; } = new(new TrueIf(TrueIf.Mode.HideIfFalse));

		/// <summary>
		/// IsNull and Null, like IsNotNull and NotNull below, wrap the same TrueIf and behave the
		/// same.
		/// </summary>
		public static VisibleIf IsNull { get; } = new(TrueIf.Null);

		public static VisibleIf Null { get; } = new(TrueIf.Null);

		public static VisibleIf IsNotNull { get; } = new(TrueIf.NotNull);

		public static VisibleIf NotNull { get; } = new(TrueIf.NotNull);

		public static VisibleIf EnumerableIsNotNullOrEmpty { get; } = new(TrueIf.EnumerableIsNotNullOrEmpty);

		public static VisibleIf EnumerableIsNullOrEmpty { get; } = new(TrueIf.EnumerableIsNullOrEmpty);
		public static VisibleIf StringIsNotNullOrEmpty { get; } = new(TrueIf.StringIsNotNullOrEmpty);

		public static VisibleIf StringIsNullOrEmpty { get; } = new(TrueIf.StringIsNullOrEmpty);

		public static VisibleIf StringIsNotNullOrWhiteSpace { get; } = new(TrueIf.StringIsNotNullOrWhiteSpace);
		public static VisibleIf StringStartsWith { get; } = new(TrueIf.StringStartsWith);

		public static VisibleIf StringEndsWith { get; } = new(TrueIf.StringEndsWith);

		public static VisibleIf Contains { get; } = new(TrueIf.Contains);
		public static VisibleIf ContainsAny { get; } = new(TrueIf.ContainsAny);

		public static VisibleIf GreaterThan { get; } = new(TrueIf.GreaterThan);

		public static VisibleIf EqualOrGreaterThan { get; } = new(TrueIf.EqualOrGreaterThan);

		public static VisibleIf LesserThan { get; } = new(TrueIf.LesserThan);

		public static VisibleIf EqualOrLesserThan { get; } = new(TrueIf.EqualOrLesserThan);

		public static VisibleIf WithinRange { get; } = new(TrueIf.WithinRange);

		public static VisibleIf NumberIsNotNaNAndNotZero { get; } = new(TrueIf.NumberIsNotNaNAndNotZero);

		public static VisibleIf NumberIsNotIsNaN { get; } = new(TrueIf.NumberIsNotIsNaN);

		public static VisibleIf NumberIsNaN { get; } = new(TrueIf.NumberIsNaN);

		public static VisibleIf EnumContains { get; } = new(TrueIf.EnumContains);

		public static VisibleIf EnumIs { get; } = new(TrueIf.EnumIs);

		public static VisibleIf EnumIsNot { get; } = new(TrueIf.EnumIsNot);
		public static VisibleIf IsType { get; } = new(TrueIf.IsType);

		private readonly TrueIf _converter;

		/// <summary>
		/// Private, so only the static presets exist, each shared by every binding that uses it.
		/// </summary>
		private VisibleIf(TrueIf converter) {
			_converter = converter;
		}

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			if (_converter.Convert(value, parameter))
				return Visibility.Visible;
			// The mode is read from the wrapped TrueIf, so only the HideIfFalse preset keeps the
			// layout space when false: value false gives Hidden here but Collapsed under IsTrue.
			if (_converter._mode == TrueIf.Mode.HideIfFalse)
				return Visibility.Hidden;

			return Visibility.Collapsed;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			throw new NotImplementedException();
		}
	}
}
