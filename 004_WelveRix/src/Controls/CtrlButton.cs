/*
 * The program's button: a plain Button whose Text sets its caption (Content), for code and markup
 * that name the caption as Text.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelveRix.Controls
{
    public class CtrlButton : Button
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register(nameof(Text), typeof(string), typeof(CtrlButton),
            new PropertyMetadata(null, (d, e) => ((CtrlButton)d).Content = e.NewValue));

        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public CtrlButton()
        {
            Margin = new Thickness(2);
            Padding = new Thickness(6, 2, 6, 2);
        }
    }
}
