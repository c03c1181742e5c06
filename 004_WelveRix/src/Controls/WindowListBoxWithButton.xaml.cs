/*
 * A small dialog that shows a message over a list of lines (plain text, or rows of three texts
 * under column headings) with two buttons whose captions can be changed (YesText, NoText); the
 * callback gets which button closed it (Cancel when closed otherwise). Its callers import it from the
 * CommonWindows namespace.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace CommonWindows
{
    public partial class WindowListBoxWithButton : Window
    {
        private readonly Action<MessageBoxResult> _callback;
        private MessageBoxResult _result = MessageBoxResult.Cancel;

        /// <summary>One line of the list: a text, or the three texts of a row.</summary>
        public class Row
        {
            public string Column1 { get; set; }
            public string Column2 { get; set; }
            public string Column3 { get; set; }
        }

        public WindowListBoxWithButton(string message, string title, IEnumerable items, MessageBoxButton buttons, Action<MessageBoxResult> callback)
        {
            Message = message;
            Items = (items?.Cast<object>() ?? Enumerable.Empty<object>())
                .Select(i => i is ValueTuple<string, string, string> t ? new Row { Column1 = t.Item1, Column2 = t.Item2, Column3 = t.Item3 } : new Row { Column1 = i?.ToString() })
                .ToList();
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

        public List<Row> Items { get; }

        public static readonly DependencyProperty Column1HeadingProperty = DependencyProperty.Register(nameof(Column1Heading), typeof(string), typeof(WindowListBoxWithButton), new PropertyMetadata(""));
        public string Column1Heading { get => (string)GetValue(Column1HeadingProperty); set => SetValue(Column1HeadingProperty, value); }

        public static readonly DependencyProperty Column2HeadingProperty = DependencyProperty.Register(nameof(Column2Heading), typeof(string), typeof(WindowListBoxWithButton), new PropertyMetadata(""));
        public string Column2Heading { get => (string)GetValue(Column2HeadingProperty); set => SetValue(Column2HeadingProperty, value); }

        public static readonly DependencyProperty Column3HeadingProperty = DependencyProperty.Register(nameof(Column3Heading), typeof(string), typeof(WindowListBoxWithButton), new PropertyMetadata(""));
        public string Column3Heading { get => (string)GetValue(Column3HeadingProperty); set => SetValue(Column3HeadingProperty, value); }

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
