/*
 * The shared number pop-up behind CommunicationsHub.ShowCalculator: it edits the number of a text
 * box, steps it by the given increment, keeps it within min and max, writes it back to the text
 * box (and its binding) on OK and then runs the caller's callback. When an elevation value is
 * given, a button puts that value in.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static NGettext.Wpf.Translation;

namespace WelveRix.Views.Windows
{
    public partial class CalculatorWindow : Window
    {
        private readonly TextBox _target;
        private readonly double _increment, _min, _max;
        private readonly double _elevationValue;
        private readonly Action _callback;

        public CalculatorWindow(TextBox target, double increment, double min, double max, double elevationValue, Action callback)
        {
            InitializeComponent();
            _target = target;
            _increment = increment > 0 ? increment : 0.01;
            _min = min;
            _max = max;
            _elevationValue = elevationValue;
            _callback = callback;

            textValue.Text = target.Text;
            if (min > double.MinValue || max < double.MaxValue)
                textRange.Text = _("From {0} to {1}", min > double.MinValue ? min.ToString(CultureInfo.CurrentCulture) : "-", max < double.MaxValue ? max.ToString(CultureInfo.CurrentCulture) : "-");
            if (!double.IsNaN(elevationValue))
            {
                buttonUseElevation.Content = _("Use {0:N3}", elevationValue);
                buttonUseElevation.Visibility = Visibility.Visible;
            }
            Loaded += (s, e) =>
            {
                textValue.Focus();
                textValue.SelectAll();
            };
        }

        private double currentValue => double.TryParse(textValue.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v) ? v : 0;

        private void setValue(double value)
        {
            value = Math.Max(_min, Math.Min(_max, value));
            var decimals = Math.Max(0, (int)Math.Ceiling(-Math.Log10(_increment)));
            textValue.Text = Math.Round(value, Math.Min(decimals, 15)).ToString(CultureInfo.CurrentCulture);
        }

        private void buttonMinus_Click(object sender, RoutedEventArgs e) => setValue(currentValue - _increment);

        private void buttonPlus_Click(object sender, RoutedEventArgs e) => setValue(currentValue + _increment);

        private void buttonUseElevation_Click(object sender, RoutedEventArgs e) => setValue(_elevationValue);

        private void textValue_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Up)
                setValue(currentValue + _increment);
            else if (e.Key == Key.Down)
                setValue(currentValue - _increment);
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            if (!double.TryParse(textValue.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var value))
            {
                textRange.Text = _("Please enter a number.");
                return;
            }
            setValue(value);
            _target.Text = textValue.Text;
            _target.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            Close();
            _callback?.Invoke();
        }

        private void buttonCancel_Click(object sender, RoutedEventArgs e) => Close();
    }
}
