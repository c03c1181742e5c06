// Stand-in for the Xceed WPF toolkit's numeric up-down boxes: a text box whose text is read as a number
// (Value, kept within Minimum and Maximum) and written back when Value is set.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit.Primitives;

namespace Xceed.Wpf.Toolkit.Primitives
{
    public abstract class UpDownBase<T> : TextBox where T : struct, IComparable<T>
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(T?), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((UpDownBase<T>)d).onValueChanged(e)));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(nameof(Minimum), typeof(T?), typeof(UpDownBase<T>));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(nameof(Maximum), typeof(T?), typeof(UpDownBase<T>));

        public T? Value { get => (T?)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
        public T? Minimum { get => (T?)GetValue(MinimumProperty); set => SetValue(MinimumProperty, value); }
        public T? Maximum { get => (T?)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }

        public event RoutedPropertyChangedEventHandler<object> ValueChanged;

        private bool _updatingText;

        protected abstract bool TryParse(string text, out T value);

        private void onValueChanged(DependencyPropertyChangedEventArgs e)
        {
            _updatingText = true;
            Text = Value.HasValue ? Convert.ToString(Value.Value, CultureInfo.CurrentCulture) : string.Empty;
            _updatingText = false;
            ValueChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue));
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (_updatingText)
                return;
            if (string.IsNullOrWhiteSpace(Text))
                Value = null;
            else if (TryParse(Text.Trim(), out var parsed))
            {
                if (Minimum.HasValue && parsed.CompareTo(Minimum.Value) < 0) parsed = Minimum.Value;
                if (Maximum.HasValue && parsed.CompareTo(Maximum.Value) > 0) parsed = Maximum.Value;
                Value = parsed;
            }
        }
    }
}

namespace Xceed.Wpf.Toolkit
{
    public class DoubleUpDown : UpDownBase<double>
    {
        protected override bool TryParse(string text, out double value) => double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public class IntegerUpDown : UpDownBase<int>
    {
        protected override bool TryParse(string text, out int value) => int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value);
    }

    public class ByteUpDown : UpDownBase<byte>
    {
        protected override bool TryParse(string text, out byte value) => byte.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out value);
    }
}
