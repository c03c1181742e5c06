using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// A binding whose ConverterParameter and StringFormat may themselves be bound. It is provided as a
    /// MultiBinding of the value, the parameter and the format; the converter is applied to the first with
    /// the second as parameter, and the result is formatted with the third.
    /// </summary>
    public class BindableBinding : MarkupExtension
    {
        private readonly Binding _binding = new Binding();

        public IValueConverter Converter { get; set; }
        public BindingBase ConverterParameterBinding { get; set; }
        public BindingBase StringFormatBinding { get; set; }

        public PropertyPath Path { get => _binding.Path; set => _binding.Path = value; }
        public Collection<ValidationRule> ValidationRules => _binding.ValidationRules;
        public CultureInfo ConverterCulture { get => _binding.ConverterCulture; set => _binding.ConverterCulture = value; }
        public RelativeSource RelativeSource { get => _binding.RelativeSource; set => _binding.RelativeSource = value; }
        public string ElementName { get => _binding.ElementName; set => _binding.ElementName = value; }
        public string XPath { get => _binding.XPath; set => _binding.XPath = value; }
        public BindingMode Mode { get => _binding.Mode; set => _binding.Mode = value; }
        public UpdateSourceTrigger UpdateSourceTrigger { get => _binding.UpdateSourceTrigger; set => _binding.UpdateSourceTrigger = value; }
        public bool NotifyOnSourceUpdated { get => _binding.NotifyOnSourceUpdated; set => _binding.NotifyOnSourceUpdated = value; }
        public bool NotifyOnTargetUpdated { get => _binding.NotifyOnTargetUpdated; set => _binding.NotifyOnTargetUpdated = value; }
        public bool NotifyOnValidationError { get => _binding.NotifyOnValidationError; set => _binding.NotifyOnValidationError = value; }
        public bool IsAsync { get => _binding.IsAsync; set => _binding.IsAsync = value; }
        public object AsyncState { get => _binding.AsyncState; set => _binding.AsyncState = value; }
        public bool ValidatesOnDataErrors { get => _binding.ValidatesOnDataErrors; set => _binding.ValidatesOnDataErrors = value; }
        public bool ValidatesOnNotifyDataErrors { get => _binding.ValidatesOnNotifyDataErrors; set => _binding.ValidatesOnNotifyDataErrors = value; }
        public bool BindsDirectlyToSource { get => _binding.BindsDirectlyToSource; set => _binding.BindsDirectlyToSource = value; }
        public bool ValidatesOnExceptions { get => _binding.ValidatesOnExceptions; set => _binding.ValidatesOnExceptions = value; }
        public UpdateSourceExceptionFilterCallback UpdateSourceExceptionFilter { get => _binding.UpdateSourceExceptionFilter; set => _binding.UpdateSourceExceptionFilter = value; }
        public object Source { get => _binding.Source; set => _binding.Source = value; }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            var multiBinding = new MultiBinding
            {
                Mode = _binding.Mode,
                UpdateSourceTrigger = _binding.UpdateSourceTrigger,
                ConverterCulture = _binding.ConverterCulture,
                Converter = new Combiner(Converter),
            };
            foreach (var rule in _binding.ValidationRules)
                multiBinding.ValidationRules.Add(rule);
            multiBinding.Bindings.Add(_binding);
            multiBinding.Bindings.Add(ConverterParameterBinding ?? new Binding { Source = null });
            multiBinding.Bindings.Add(StringFormatBinding ?? new Binding { Source = null });
            return multiBinding.ProvideValue(serviceProvider);
        }

        private class Combiner : IMultiValueConverter
        {
            private readonly IValueConverter _converter;
            private object _lastParameter;

            public Combiner(IValueConverter converter) => _converter = converter;

            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                if (values[0] == DependencyProperty.UnsetValue)
                    return DependencyProperty.UnsetValue;
                _lastParameter = values[1] == DependencyProperty.UnsetValue ? null : values[1];
                var converted = _converter == null ? values[0] : _converter.Convert(values[0], typeof(object), _lastParameter, culture);
                if (values[2] is string format && !string.IsNullOrEmpty(format) && converted is IFormattable formattable
                    && (targetType == typeof(string) || targetType == typeof(object)))
                    return formattable.ToString(format, culture);
                return converted;
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            {
                var source = _converter == null ? value : _converter.ConvertBack(value, targetTypes[0], _lastParameter, culture);
                return new[] { source, Binding.DoNothing, Binding.DoNothing };
            }
        }
    }
}
