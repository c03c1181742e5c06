/*
 * Four XAML markup extensions each wrap their own one-way Binding to a unit property of the
 * MeasurementSettings.Instance singleton, which a converter turns into an abbreviation.
 * ProvideValue hands back the binding's own result, so the markup yields a live binding to the
 * settings rather than a fixed string.
 */
using System;
using System.Windows.Data;
using System.Windows.Markup;

namespace CommonLib.HelperCode
{
    public class LengthAbbreviation : MarkupExtension
    {
        /// <summary>
        /// Delegating to the Binding means the target property receives a binding expression, so it
        /// can refresh when the source property changes.
        /// </summary>
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _binding.ProvideValue(serviceProvider);
        }

        /// <summary>
        /// Writes straight into the wrapped Binding; WPF rejects changes to a Binding once it has
        /// been used, so this must be set before ProvideValue runs, as XAML attribute setting does.
        /// </summary>
        public string StringFormat { get => _binding.StringFormat; set => _binding.StringFormat = value; }

        /// <summary>
        /// Created per extension instance, so separate markup usages never share or mutate one
        /// Binding.
        /// </summary>
        private readonly Binding _binding = new Binding
        {
            Mode = BindingMode.OneWay,
            Source = MeasurementSettings.Instance,
            Path = new System.Windows.PropertyPath(nameof(MeasurementSettings.Instance.LengthType)),
            Converter = LengthUnits.Short
        };
    }
    public class AreaAbbreviation : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _binding.ProvideValue(serviceProvider);
        }

        public string StringFormat { get => _binding.StringFormat; set => _binding.StringFormat = value; }

        private readonly Binding _binding = new Binding
        {
            Mode = BindingMode.OneWay,
            Source = MeasurementSettings.Instance,
            Path = new System.Windows.PropertyPath(nameof(MeasurementSettings.Instance.AreaType)),
            Converter = AreaUnits.Short
        };
    }
    /// <summary>
    /// Same AreaType source as AreaAbbreviation; only the converter, AreaUnits.SmallShort, differs.
    /// </summary>
    public class AreaSmallAbbreviation : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _binding.ProvideValue(serviceProvider);
        }

        public string StringFormat { get => _binding.StringFormat; set => _binding.StringFormat = value; }

        private readonly Binding _binding = new Binding
        {
            Mode = BindingMode.OneWay,
            Source = MeasurementSettings.Instance,
            Path = new System.Windows.PropertyPath(nameof(MeasurementSettings.Instance.AreaType)),
            Converter = AreaUnits.SmallShort
        };
    }

    public class SolidVolumeUnitsAbbreviation : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return _binding.ProvideValue(serviceProvider);
        }

        public string StringFormat { get => _binding.StringFormat; set => _binding.StringFormat = value; }

        private readonly Binding _binding = new Binding
        {
            Mode = BindingMode.OneWay,
            Source = MeasurementSettings.Instance,
            Path = new System.Windows.PropertyPath(nameof(MeasurementSettings.Instance.SolidVolumeType)),
            Converter = VolumeUnits.Short
        };
    }

}
