/*
 * Supplies a XAML markup extension that shows square-meter values in the user's chosen area unit,
 * plus static helpers that convert and format such values in code. The extension wraps one
 * BindableBinding: the constructors set its converter, the forwarding properties configure it like
 * a normal Binding, and ProvideValue adds two bindings on MeasurementSettings.Instance.AreaType
 * before handing back the binding's own value. The string-format binding runs
 * InternalStringFormat, which reads this extension's display options and builds a .NET custom
 * numeric format with GetStringFormat. GetStringFormat uses NumberOfDecimalsCurrentLengthUnits to
 * reduce the decimal count for larger units.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Threading;
using CommonLib;
using CommonLib.Models;

namespace CommonLib.HelperCode
{
	/// <summary>
	/// Markup extension whose public binding properties mirror those of a WPF Binding, so it can be
	/// written in XAML in place of one.
	/// </summary>
	public class AreaConverter : MarkupExtension
	{
		/// <summary>
		/// The single binding this extension configures; every forwarding property reads or writes
		/// it.
		/// </summary>
		private readonly BindableBinding _binding = new BindableBinding();

		/// <summary>
		/// Converter for the string-format binding; it ignores the bound value and takes every
		/// option from the AreaConverter passed as ConverterParameter.
		/// </summary>
		private class InternalStringFormat : IValueConverter
		{
			/// <summary>
			/// One shared instance serves all extensions, which works because the converter keeps
			/// no state of its own.
			/// </summary>
			internal static AreaConverter.InternalStringFormat Converter = new AreaConverter.InternalStringFormat();

			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{

				// ProvideValue sets ConverterParameter to the extension itself, so any other
				// parameter is treated as a usage error.
				AreaConverter converter = parameter as AreaConverter;
				if (converter == null)
				{
					throw new InvalidOperationException();
				}

				// A non-null StringFormatOverride replaces the generated format completely.
				string result = converter.StringFormatOverride;
				if (result == null)
				{
					byte defaultDecimals = converter.DefaultDecimals;
					bool forceDecimals = converter.ForceDecimals;
					bool showThousandsSeparator = converter.ShowThousandsSeparator;
					bool showPlusSign = converter.ShowPlusSignSeparator;
					bool showUnitAbreviation = converter.ShowUnitAbreviation;
					// Units are passed as null, so the format follows the AreaType setting at the
					// moment of conversion; here the unit abbreviation is off unless
					// ShowUnitAbreviation is set.
					result = GetStringFormat(defaultDecimals, forceDecimals, showThousandsSeparator, showPlusSign, null, showUnitAbreviation);
				}
				return result;
			}

			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				// One-way only: a format string cannot be turned back into a setting.
				throw new NotSupportedException();
			}
		}

		/// <summary>
		/// Decimal count stated for square meters; hectares and acres get fewer, down to zero.
		/// </summary>
		public byte DefaultDecimals { get; set; } = 2;
		/// <summary>
		/// Turns optional '#' decimal placeholders into '0', so trailing zeros are kept.
		/// </summary>
		public bool ForceDecimals { get; set; } // used if you always want to set number of decimals (ex temperatures)
		public bool ShowThousandsSeparator { get; set; } = true;
		public bool ShowPlusSignSeparator { get; set; }
		public bool ShowUnitAbreviation { get; set; }
		public string StringFormatOverride { get; set; }

		/// <summary>
		/// Converts a square-meter value to the target unit (the current setting when units is
		/// null) and formats it with the same rules the XAML extension uses.
		/// </summary>
		public static string SquaresMetersTo(double valueInMeters, int decimalPlaces = 2, bool fixedPrecision = false, bool showThousandsSparator = true, bool showPlusSign = false, AreaTypes? units = null, bool showUnitAbreviation = true)
		{
			AreaTypes startingUnits = units ?? MeasurementSettings.Instance.AreaType;
			double valueInNewUnits = Units.SquareMeters2(startingUnits, valueInMeters);
			string format = GetStringFormat(decimalPlaces, fixedPrecision, showThousandsSparator, showPlusSign, units, showUnitAbreviation);
			// ToString with a custom format takes group and decimal separators from the current
			// culture.
			return valueInNewUnits.ToString(format);
		}

		/// <summary>
		/// Also includes a thousand separator format: ",###.##"
		/// </summary>
		public static string GetStringFormat(int decimalPlaces, bool fixedPrecision = false, bool showThousandsSparator = true, bool showPlusSign = false, AreaTypes? units = null, bool showUnitAbreviation = false)
		{
			AreaTypes newUnits = units ?? MeasurementSettings.Instance.AreaType;
			// Example: 5 decimals in hectares becomes 5-3=2, giving "#,##0.##" with separators, or
			// "0.00" without separators and with fixed precision.
			decimalPlaces = NumberOfDecimalsCurrentLengthUnits(decimalPlaces, newUnits);
			string format = (showThousandsSparator ? "#,##0" : "0") + "." + string.Join("", Enumerable.Repeat(fixedPrecision ? "0" : "#", decimalPlaces));
			if (showUnitAbreviation)
			{
				// The abbreviation is appended directly after the number pattern, with no space
				// added.
				format += Units.AreaUnitAbbreviation(newUnits);
			}

			if (showPlusSign)
			{
				// Three sections are positive;negative;zero; once a negative section exists .NET
				// adds no minus sign of its own, so it is written explicitly, and zero gets no
				// sign.
				format = "+" + format + ";" + "-" + format + ";" + format;
			}
			return format;
		}

		/// <summary>
		/// Takes a decimal count meant for square meters and lowers it by 3 for hectares and by 2
		/// for acres; other units keep it. Example: 2 in acres gives 0.
		/// </summary>
		public static int NumberOfDecimalsCurrentLengthUnits(int decimalPlacesForMeters, AreaTypes? units = null)
		{
			AreaTypes newUnits = units ?? MeasurementSettings.Instance.AreaType;
			switch(newUnits)
			{
				case AreaTypes.Hectares:
					decimalPlacesForMeters -= 3;
					break;
				case AreaTypes.Acres:
					decimalPlacesForMeters -= 2;
					break;
			}

			// The clamp keeps Enumerable.Repeat from receiving a negative count, which would
			// throw.
			return Math.Max(0, decimalPlacesForMeters);
		}
		


		/// <summary>
		/// Every instance converts through SquareMeters2.ChosenAreaUnits.
		/// </summary>
		public AreaConverter()
		{
			this._binding.Converter = SquareMeters2.ChosenAreaUnits;
		}

		/// <summary>
		/// Lets XAML pass the path as a positional argument, as with a normal Binding.
		/// </summary>
		public AreaConverter(PropertyPath path)
			: this()
		{
			this._binding.Path = path;
		}

		/// <summary>
		/// This and the following properties pass straight through to the wrapped binding.
		/// </summary>
		public PropertyPath Path
		{
			get
			{
				return this._binding.Path;
			}
			set
			{
				this._binding.Path = value;
			}
		}

		/// <summary>
		/// Getter only; rules are added to the binding's own collection.
		/// </summary>
		public Collection<ValidationRule> ValidationRules
		{
			get
			{
				return this._binding.ValidationRules;
			}
		}

		/// <summary>
		/// The type converter lets XAML give the culture as a language tag string.
		/// </summary>
		[DefaultValue(null), TypeConverter(typeof(CultureInfoIetfLanguageTagConverter))]
		public System.Globalization.CultureInfo ConverterCulture
		{
			get
			{
				return this._binding.ConverterCulture;
			}
			set
			{
				this._binding.ConverterCulture = value;
			}
		}

		[DefaultValue(null)]
		public RelativeSource RelativeSource
		{
			get
			{
				return this._binding.RelativeSource;
			}
			set
			{
				this._binding.RelativeSource = value;
			}
		}

		[DefaultValue(null)]
		public string ElementName
		{
			get
			{
				return this._binding.ElementName;
			}
			set
			{
				this._binding.ElementName = value;
			}
		}

		[DefaultValue(null)]
		public string XPath
		{
			get
			{
				return this._binding.XPath;
			}
			set
			{
				this._binding.XPath = value;
			}
		}

		[DefaultValue(BindingMode.Default)]
		public BindingMode Mode
		{
			get
			{
				return this._binding.Mode;
			}
			set
			{
				this._binding.Mode = value;
			}
		}

		[DefaultValue(UpdateSourceTrigger.Default)]
		public UpdateSourceTrigger UpdateSourceTrigger
		{
			get
			{
				return this._binding.UpdateSourceTrigger;
			}
			set
			{
				this._binding.UpdateSourceTrigger = value;
			}
		}

		[DefaultValue(false)]
		public bool NotifyOnSourceUpdated
		{
			get
			{
				return this._binding.NotifyOnSourceUpdated;
			}
			set
			{
				this._binding.NotifyOnSourceUpdated = value;
			}
		}

		[DefaultValue(false)]
		public bool NotifyOnTargetUpdated
		{
			get
			{
				return this._binding.NotifyOnTargetUpdated;
			}
			set
			{
				this._binding.NotifyOnTargetUpdated = value;
			}
		}

		[DefaultValue(false)]
		public bool NotifyOnValidationError
		{
			get
			{
				return this._binding.NotifyOnValidationError;
			}
			set
			{
				this._binding.NotifyOnValidationError = value;
			}
		}

		[DefaultValue(false)]
		public bool IsAsync
		{
			get
			{
				return this._binding.IsAsync;
			}
			set
			{
				this._binding.IsAsync = value;
			}
		}

		[DefaultValue(null)]
		public object AsyncState
		{
			get
			{
				return this._binding.AsyncState;
			}
			set
			{
				this._binding.AsyncState = value;
			}
		}

		[DefaultValue(false)]
		public bool ValidatesOnDataErrors
		{
			get
			{
				return this._binding.ValidatesOnDataErrors;
			}
			set
			{
				this._binding.ValidatesOnDataErrors = value;
			}
		}

		[DefaultValue(true)]
		public bool ValidatesOnNotifyDataErrors
		{
			get
			{
				return this._binding.ValidatesOnNotifyDataErrors;
			}
			set
			{
				this._binding.ValidatesOnNotifyDataErrors = value;
			}
		}

		[DefaultValue(false)]
		public bool BindsDirectlyToSource
		{
			get
			{
				return this._binding.BindsDirectlyToSource;
			}
			set
			{
				this._binding.BindsDirectlyToSource = value;
			}
		}

		[DefaultValue(false)]
		public bool ValidatesOnExceptions
		{
			get
			{
				return this._binding.ValidatesOnExceptions;
			}
			set
			{
				this._binding.ValidatesOnExceptions = value;
			}
		}

		/// <summary>
		/// Hidden from designer serialization because a delegate cannot be written as XAML.
		/// </summary>
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public UpdateSourceExceptionFilterCallback UpdateSourceExceptionFilter
		{
			get
			{
				return this._binding.UpdateSourceExceptionFilter;
			}
			set
			{
				this._binding.UpdateSourceExceptionFilter = value;
			}
		}

		public object Source
		{
			get
			{
				return this._binding.Source;
			}
			set
			{
				this._binding.Source = value;
			}
		}

		/// <summary>
		/// Both helper bindings are created again on each call and replace any set earlier, before
		/// the wrapped binding produces the value.
		/// </summary>
		public override object ProvideValue(IServiceProvider serviceProvider)
		{
			this._binding.ConverterParameterBinding = new Binding("AreaType")
			{
				Source = MeasurementSettings.Instance
			};
			// Passing this extension as ConverterParameter is what lets InternalStringFormat read
			// DefaultDecimals and the other options.
			this._binding.StringFormatBinding = new Binding("AreaType")
			{
				Source = MeasurementSettings.Instance,
				ConverterParameter = this,
				Converter = InternalStringFormat.Converter
			};
			return this._binding.ProvideValue(serviceProvider);
		}
	}
}
