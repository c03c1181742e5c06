/*
 * A small dialog that shows a message over a list of lines with two buttons whose captions can be
 * changed (YesText, NoText); the callback gets which button closed it (Cancel when closed
 * otherwise).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace WelveRix.Controls
{
    public partial class WindowListBoxWithButton : Window
    {
        private readonly Action<MessageBoxResult> _callback;
        private MessageBoxResult _result = MessageBoxResult.Cancel;

        public WindowListBoxWithButton(string message, string title, IEnumerable<string> items, MessageBoxButton buttons, Action<MessageBoxResult> callback)
        {
            Message = message;
            Items = items?.ToList() ?? new List<string>();
            _callback = callback;
            InitializeComponent();
            Title = title;
            if (buttons == MessageBoxButton.OK || buttons == MessageBoxButton.OKCancel)
                YesText = "OK";
            if (buttons == MessageBoxButton.OK)
                buttonNo.Visibility = Visibility.Collapsed;
            Closed += (s, e) => _callback?.Invoke(_result);
        }

        public string Message { get; }

        public List<string> Items { get; }

        public static readonly DependencyProperty YesTextProperty = DependencyProperty.Register(nameof(YesText), typeof(string), typeof(WindowListBoxWithButton), new PropertyMetadata("Yes"));
        public string YesText { get => (string)GetValue(YesTextProperty); set => SetValue(YesTextProperty, value); }

        public static readonly DependencyProperty NoTextProperty = DependencyProperty.Register(nameof(NoText), typeof(string), typeof(WindowListBoxWithButton), new PropertyMetadata("No"));
        public string NoText { get => (string)GetValue(NoTextProperty); set => SetValue(NoTextProperty, value); }

        private void buttonYes_Click(object sender, RoutedEventArgs e)
        {
            _result = YesText == "OK" ? MessageBoxResult.OK : MessageBoxResult.Yes;
            Close();
        }

        private void buttonNo_Click(object sender, RoutedEventArgs e)
        {
            _result = MessageBoxResult.No;
            Close();
        }
    }
}
