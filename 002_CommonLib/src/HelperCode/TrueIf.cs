/*
 * Tests a bound value against a parameter under one of the Mode rules and returns a bool, for WPF
 * bindings and for the wrappers that turn it into Visibility. Each static property holds a shared
 * instance fixed to one mode. Both Convert overloads pass that mode to the static ConvertLogic,
 * and many modes call ConvertLogic again with EqualTo, Contains or a negated mode. ConvertBack
 * maps a bool back only for the boolean modes and, under EqualTo or EnumIs, for enum targets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace CommonLib.HelperCode {
	/// <summary> Used principaly with permissions. can be used to set a Control or other Visable/Hideable to its mode
	/// </summary>
	[ValueConversion(typeof(object), typeof(bool))]
	public class TrueIf : IValueConverter {
		/// <summary>
		/// Each member selects one case in ConvertLogic. HideIfFalse is evaluated exactly like
		/// BooleanIsTrue; only VisibleIf treats it differently, by hiding rather than collapsing on
		/// false.
		/// </summary>
		public enum Mode {
			BooleanIsFalse,
			BooleanIsTrue,
			PermissionIsEnabled,
			PermissionIsDisabled,
			PermissionIsHidden,
			GreaterThan,
			LesserThan,
			IsNotNaNAndNotZero,
			IsNotNaN,
			IsNaN,
			IsInfinity,
			IsNotInfinity,

			EqualOrGreaterThan,
			EqualOrLesserThan,
			WithinRange,
			NotEquals,
			NotEqualsAll,
			HideIfFalse,
			EqualTo,
			IsNull,
			IsNotNull,
			EnumerableIsNotNullOrEmpty,
			EnumerableIsNullOrEmpty,
			StringIsNullOrEmpty,
			StringStartsWith,
			StringEndsWith,
			EnumIs,
			EnumIsNot,
			EnumContains,
			StringIsNotNullOrWhiteSpace,
			StringIsNotNullOrEmpty,
			Contains,
			ContainsAny,
			IsType
		}

		/// <summary>
		/// Fixed at construction, and internal so that VisibleIf can check for HideIfFalse.
		/// </summary>
		internal readonly Mode _mode;

		/// <summary>
		/// Each get-only property below is created once and shared by every binding that uses it,
		/// so an instance must carry no per-binding state.
		/// </summary>
		public static TrueIf IsFalse { get; } = new(Mode.BooleanIsFalse);

		public static TrueIf IsTrue { get; } = new(Mode.BooleanIsTrue);

		public static TrueIf PermissionIsEnabled { get; } = new(Mode.PermissionIsEnabled);

		public static TrueIf PermissionIsDisabled { get; } = new(Mode.PermissionIsDisabled);

		public static TrueIf PermissionIsHidden { get; } = new(Mode.PermissionIsHidden);

		public static TrueIf EqualTo { get; } = new(Mode.EqualTo);

		public static TrueIf NotEqualTo { get; } = new(Mode.NotEquals);

		public static TrueIf NotEqualToAll { get; } = new(Mode.NotEqualsAll);

		public static TrueIf Null { get; } = new(Mode.IsNull);

		public static TrueIf NotNull { get; } = new(Mode.IsNotNull);

		public static TrueIf EnumerableIsNotNullOrEmpty { get; } = new(Mode.EnumerableIsNotNullOrEmpty);

		public static TrueIf EnumerableIsNullOrEmpty { get; } = new(Mode.EnumerableIsNullOrEmpty);

		public static TrueIf StringIsNotNullOrEmpty { get; } = new(Mode.StringIsNotNullOrEmpty);
		public static TrueIf StringIsNotNullOrWhiteSpace { get; } = new(Mode.StringIsNotNullOrWhiteSpace);
		public static TrueIf StringIsNullOrEmpty { get; } = new(Mode.StringIsNullOrEmpty);

		public static TrueIf StringStartsWith { get; } = new(Mode.StringStartsWith);

		public static TrueIf StringEndsWith { get; } = new(Mode.StringEndsWith);

		public static TrueIf Contains { get; } = new(Mode.Contains);
		public static TrueIf ContainsAny { get; } = new(Mode.ContainsAny);

		public static TrueIf GreaterThan { get; } = new(Mode.GreaterThan);

		public static TrueIf EqualOrGreaterThan { get; } = new(Mode.EqualOrGreaterThan);

		public static TrueIf LesserThan { get; } = new(Mode.LesserThan);

		public static TrueIf EqualOrLesserThan { get; } = new(Mode.EqualOrLesserThan);

		public static TrueIf WithinRange { get; } = new(Mode.WithinRange);

		public static TrueIf NumberIsNotNaNAndNotZero { get; } = new(Mode.IsNotNaNAndNotZero);

		public static TrueIf NumberIsNotIsNaN { get; } = new(Mode.IsNotNaN);

		public static TrueIf NumberIsNaN { get; } = new(Mode.IsNaN);

		public static TrueIf NumberIsInfinity { get; } = new(Mode.IsInfinity);

		public static TrueIf NumberIsNotInfinity { get; } = new(Mode.IsNotInfinity);
		/// <summary>
		/// Unlike the properties around them, Or and And build a new TrueIfAll on every access.
		/// </summary>
		public static TrueIfAll Or => new(TrueIfAll.Mode.HasTrue_AnyTrue_Or);
		public static TrueIfAll And => new(TrueIfAll.Mode.True);

		public static TrueIf EnumIs { get; } = new(Mode.EnumIs);

		public static TrueIf EnumIsNot { get; } = new(Mode.EnumIsNot);

		public static TrueIf EnumContains { get; } = new(Mode.EnumContains);
		public static TrueIf IsType { get; } = new(Mode.IsType);

		/// <summary>
		/// Internal so that a preset without a static property, such as HideIfFalse in VisibleIf,
		/// can still be built inside this assembly.
		/// </summary>
		internal TrueIf(Mode mode) {
			_mode = mode;
		}

		/// <summary>
		/// The bool result is returned boxed; targetType and culture are ignored.
		/// </summary>
		public virtual object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			return ConvertLogic(_mode, value, parameter);
		}

		/// <summary>
		/// Overload used by HiddenIf and VisibleIf to get the bool directly.
		/// </summary>
		public bool Convert(object value, object parameter) {
			return ConvertLogic(_mode, value, parameter);
		}


		/// <summary>
		/// Dispatches on the mode argument alone. Modes that recurse call back in with a different
		/// mode and the same value, or with one element or piece of the value or parameter.
		/// </summary>
		public static bool ConvertLogic(Mode mode, object value, object parameter) {
			switch (mode) {
				case Mode.HideIfFalse:
				case Mode.BooleanIsTrue: {
					// A non-bool value, such as null, is replaced by a bool parameter, so value
					// null with parameter true evaluates to true. Only a null value without a bool
					// parameter reaches the null check.
					if (value is not bool && parameter is bool)
						value = parameter;

					if (value == null)
						return false;

					return ConverterHelpers.getBool(value) == true;
				}
				case Mode.BooleanIsFalse: {
					if (value is not bool && parameter is bool)
						value = parameter;

					// So a null value gives false in both BooleanIsTrue and BooleanIsFalse and is
					// never treated as false.
					if (value == null)
						return false;

					return ConverterHelpers.getBool(value) == false;
				}
				case Mode.EnumerableIsNullOrEmpty: {
					IEnumerable enumerable=ConverterHelpers.getEnumerable(value);
					// MoveNext on a fresh enumerator only checks for a first element, so the
					// sequence is never iterated in full.
					return enumerable == null || !enumerable.GetEnumerator().MoveNext();
				}
				case Mode.EnumerableIsNotNullOrEmpty: {
					return !ConvertLogic(Mode.EnumerableIsNullOrEmpty, value, parameter);
				}
				case Mode.IsNull: {
					return value == null;
				}
				case Mode.IsNotNull: {
					return value != null;
				}
				case Mode.EqualTo: {
					// A null value matches a null parameter or the text null in any case, so
					// parameter "NULL" matches.
					if (value == null)
						return parameter == null || "null".Equals(parameter.ToString(), StringComparison.InvariantCultureIgnoreCase);

					// the value is NOT NULL!
					if (value is string valueString) {
						// Strings compare case-insensitively, so value "abc" equals parameter
						// "ABC".
						return valueString.Equals(ConverterHelpers.getStringUpperCase(parameter), StringComparison.InvariantCultureIgnoreCase);
					}
					if (value is bool valueBool) {
						return valueBool == ConverterHelpers.getBool(parameter);
					}

					if (value is double valueDouble) {
						return valueDouble == ConverterHelpers.getDouble(parameter);
					}

					if (value is int valueInt) {
						return valueInt == ConverterHelpers.getInt(parameter);
					}

					if (value is uint valueUInt) {
						// A uint is compared against the result of the same getInt helper used for
						// int.
						return valueUInt == ConverterHelpers.getInt(parameter);
					}

					// Enums compare by parsed member. Any other type falls back to
					// value.Equals(parameter), so a long 5 against parameter "5" is false.
					if (value is Enum valueEnum) {
						// the value is an Enum
						if (parameter == null) {
							return false;
						}
						// The parameter must be, or name, a defined member of the value's enum
						// type, or its text must be 0. Anything else throws rather than returning
						// false.
						if (!Enum.IsDefined(valueEnum.GetType(), parameter) && parameter.ToString() != "0")
							throw new InvalidOperationException(
								"The parameter us an invalid type. parameter:" + parameter + " expected to be an enum in :" + valueEnum.GetType() + "");

						// Parsing the parameter's text accepts a member name or a number, so "0"
						// maps to the zero value even when no member defines it.
						var parsedParameter = (Enum)Enum.Parse(valueEnum.GetType(), parameter.ToString());
						return valueEnum.Equals(parsedParameter);
					}
					// check (value==parameter)
					return value.Equals(parameter);
				}

				case Mode.NotEquals: {
					return !ConvertLogic(Mode.EqualTo, value, parameter);
				}

				case Mode.NotEqualsAll: {
					// The parameter must be non-null. Its text is split on | and each piece goes
					// to EqualTo as a string, so value "b" with "a|b|c" gives false and "x" gives
					// true.
					var splitParams = parameter.ToString().Split('|');
					foreach (var splitParam in splitParams) {
						if (ConvertLogic(Mode.EqualTo, value, splitParam))
							return false;
					}
					return true;
				}

				case Mode.PermissionIsEnabled: {
					return ConvertLogic(Mode.EqualTo, value, Permission.Enabled);
				}
				case Mode.PermissionIsDisabled: {
					// Anything that EqualTo does not match with Permission.Enabled counts as
					// disabled.
					return ConvertLogic(Mode.NotEquals, value, Permission.Enabled);
				}
				case Mode.PermissionIsHidden: {
					return ConvertLogic(Mode.EqualTo, value, Permission.Hidden);
				}

				//STRINGS
				case Mode.StringIsNullOrEmpty: {
					//String
					return string.IsNullOrEmpty(ConverterHelpers.getStringUpperCase(value));
				}
				case Mode.StringIsNotNullOrEmpty: {
					//String
					return !string.IsNullOrEmpty(ConverterHelpers.getStringUpperCase(value));
				}
				case Mode.StringIsNotNullOrWhiteSpace: {
					//String
					return !string.IsNullOrWhiteSpace(ConverterHelpers.getStringUpperCase(value));
				}

				// StartsWith(string) compares with the current culture. A null string from the
				// value makes the null-conditional call yield null, which == true turns into
				// false.
				case Mode.StringStartsWith: {
					//String
					return ConverterHelpers.getStringUpperCase(value)?.StartsWith(ConverterHelpers.getStringUpperCase(parameter)) == true;
				}
				// Both sides are also upper-cased invariantly before the test, so casing does not
				// affect the match. A null value gives false, as in StartsWith.
				case Mode.StringEndsWith: {
					//String
					return ConverterHelpers.getStringUpperCase(value)?.ToUpperInvariant().EndsWith(ConverterHelpers.getStringUpperCase(parameter)?.ToUpperInvariant()) == true;
				}
				case Mode.GreaterThan: {
					// The parameter's text is parsed into the value's enum type, and CompareTo
					// orders enum values by their underlying numbers.
					if (value is Enum valueEnum) {
						var parsedParameter = (Enum)Enum.Parse(valueEnum.GetType(), parameter.ToString());
						return valueEnum.CompareTo(parsedParameter) > 0;
					}
					// Only GreaterThan checks for DateTime; in the three other ordering modes a
					// DateTime goes to getDouble.
					if (value is DateTime d1Time) {
						var d2Time = ConverterHelpers.getDateTime(parameter);
						return d1Time > d2Time;
					}
					//If not matching a enum or dateTime then assume Double
					return ConverterHelpers.getDouble(value) > ConverterHelpers.getDouble(parameter);
				}
				case Mode.EqualOrGreaterThan: {
					if (value is Enum valueEnum) {
						var parsedParameter = (Enum)Enum.Parse(valueEnum.GetType(), parameter.ToString());
						return valueEnum.CompareTo(parsedParameter) >= 0;
					}
					//If not matching a enum then assume Double
					return ConverterHelpers.getDouble(value) >= ConverterHelpers.getDouble(parameter);
				}
				case Mode.LesserThan: {
					if (value is Enum valueEnum) {
						var parsedParameter = (Enum)Enum.Parse(valueEnum.GetType(), parameter.ToString());
						return valueEnum.CompareTo(parsedParameter) < 0;
					}
					//If not matching a enum then assume Double
					return ConverterHelpers.getDouble(value) < ConverterHelpers.getDouble(parameter);
				}

				case Mode.EqualOrLesserThan: {
					if (value is Enum valueEnum) {
						var parsedParameter = (Enum)Enum.Parse(valueEnum.GetType(), parameter.ToString());
						return valueEnum.CompareTo(parsedParameter) <= 0;
					}
					//If not matching a enum then assume Double
					return ConverterHelpers.getDouble(value) <= ConverterHelpers.getDouble(parameter);
				}
				case Mode.WithinRange: {
					// The parameter is "low,high" and both bounds are inclusive: value 5 with
					// "1,10" is true. A single piece such as "3" is both bounds, so only 3 passes.
					var rangeParams = parameter.ToString().Split(',');
					// For enums the two pieces are parsed as members of the value's enum type and
					// compared by underlying value.
					if (value is Enum valueEnum) {
						var lowerBound = (Enum)Enum.Parse(valueEnum.GetType(), rangeParams.First().ToString());
						var higherBound = (Enum)Enum.Parse(valueEnum.GetType(), rangeParams.Last().ToString());
						return valueEnum.CompareTo(lowerBound) >= 0 && valueEnum.CompareTo(higherBound) <= 0;
					}
					// Numbers are read with the invariant culture, so bounds use a dot as the
					// decimal mark, as in "0.5,1.5". If parsed has no value or is NaN, both lifted
					// comparisons fail and the result is false.
					double? parsed = ConverterHelpers.getDouble(value, CultureInfo.InvariantCulture);
					if (parsed >= ConverterHelpers.getDouble(rangeParams.First(), CultureInfo.InvariantCulture))
						if (parsed <= ConverterHelpers.getDouble(rangeParams.Last(), CultureInfo.InvariantCulture))
							return true;
					return false;
				}

				case Mode.IsInfinity: {
					double? val = ConverterHelpers.getDouble(value);
					// HasValue guards the case where getDouble yields no number; such a value
					// counts as not infinite.
					return val.HasValue && double.IsInfinity(val.Value);
				}
				case Mode.IsNotInfinity: {
					return !ConvertLogic(Mode.IsInfinity, value, parameter);
				}
				case Mode.IsNaN: {
					double? val = ConverterHelpers.getDouble(value);
					return val.HasValue && double.IsNaN(val.Value);
				}
				// A value with no number is not NaN, so this returns true for it.
				case Mode.IsNotNaN: {
					return !ConvertLogic(Mode.IsNaN, value, parameter);
				}
				case Mode.IsNotNaNAndNotZero: {
					double? val = ConverterHelpers.getDouble(value);
					// Unlike IsNotNaN, this needs an actual number. Both 0 and -0 fail the != 0d
					// test, while infinity passes.
					return val.HasValue && !double.IsNaN(val.Value) && val != 0d;
				}
				case Mode.EnumIs: {
					// A string parameter containing | lists alternatives, with empty pieces
					// dropped: value Red with "Red|Blue" is true. Without |, the parameter goes to
					// EqualTo unchanged, so any value type works here.
					if (parameter is string parameterString) {
						if (parameterString.Contains("|")) {
							var parts = parameterString.Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries);
							foreach (string part in parts)
								if (ConvertLogic(Mode.EqualTo, value, part))
									return true;
							return false;
						}
					}
					return ConvertLogic(Mode.EqualTo, value, parameter);
				}
				case Mode.EnumIsNot: {
					return !ConvertLogic(Mode.EnumIs, value, parameter);
				}
				case Mode.Contains: {
					// Enum values are tested with HasFlag against the parsed parameter, and a zero
					// parameter always passes HasFlag.
					if (value is Enum valueEnum) {
						var parsedParameter = (Enum)Enum.Parse(valueEnum.GetType(), parameter.ToString());
						return valueEnum.HasFlag(parsedParameter);
					}

					// The string check must come before the IEnumerable check, because a string is
					// enumerable. String.Contains is ordinal and case-sensitive.
					if (value is string valueString)
						return valueString.Contains(parameter.ToString());

					// Each element is tested recursively, so nested collections are searched too.
					// Any value that is not an enum, string or enumerable gives false.
					if (value is IEnumerable enumerable)
						foreach (var o in enumerable) {
							if (ConvertLogic(Mode.Contains, o, parameter) == true)
								return true;
						}
					return false;
				}
				case Mode.ContainsAny: {
					// The result is true as soon as any piece passes Contains, so value "abc" with
					// "x|b" is true.
					if (parameter is string parameterString)
						return parameterString.Split('|').Any(p => ConvertLogic(Mode.Contains, value, p));
					throw new NotImplementedException("the parameter wasn't a string");
				}
				case Mode.EnumContains: {
					// Same flag test as Contains, but a non-enum value throws instead of returning
					// false.
					if (value is Enum valueEnum) {
						var parsedParameter = (Enum)Enum.Parse(valueEnum.GetType(), parameter.ToString());
						return valueEnum.HasFlag(parsedParameter);
					}

					throw new InvalidOperationException("Value isn't an enum!");
				}
				case Mode.IsType: {
					switch (parameter) {
						case Type targetType:
							// IsInstanceOfType accepts derived types and returns false for null.
							return targetType.IsInstanceOfType(value);
						case string parameterStr:
							// A string parameter must equal the exact full type name, such as
							// "System.Int32", so derived types do not match and a null value gives
							// false.
							return value?.GetType().ToString() == parameterStr;
						default:
							throw new NotImplementedException("Unhandled parameter type (in TrueIf.IsType) Param: " + parameter);
					}
				}

				// Every declared Mode has a case, so this is reached only by a number cast to Mode
				// that is not one of its members.
				default:
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Turns a target bool back into a source value for the boolean modes and for enum targets;
		/// every other case returns UnsetValue.
		/// </summary>
		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture) {
			switch (_mode) {
				case Mode.HideIfFalse:
				case Mode.BooleanIsTrue: {
					return ConverterHelpers.getBool(value);
				}
				case Mode.BooleanIsFalse: {
					return !ConverterHelpers.getBool(value);
				}
				case Mode.EqualTo:
				case Mode.EnumIs: {
					// With an enum target, true maps back to the parameter's member: target Color,
					// parameter "Blue" and value true give Blue. A string parameter with false
					// falls through, because a string is never the target type, and ends at
					// UnsetValue. A parameter of the target type with false gives null.
					if (targetType.IsEnum) {
						if (parameter is string parameterStr)
							if (value != null && value.Equals(true))
								return Enum.Parse(targetType, parameterStr);
						if (parameter?.GetType() == targetType) {
							if (value != null && value.Equals(true))
								return parameter;
							return null;
						}
					}
					break;
				}
			}
			return DependencyProperty.UnsetValue;
		}
	}
}
