// Stand-in for the Xceed WPF toolkit's MessageBox: a styleable control (its style can set the button
// captions, font size and maximum height) shown in a plain modal WPF window.
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    public class MessageBox : ContentControl
    {
        public static readonly DependencyProperty OkButtonContentProperty =
            DependencyProperty.Register(nameof(OkButtonContent), typeof(object), typeof(MessageBox), new PropertyMetadata("OK"));
        public static readonly DependencyProperty YesButtonContentProperty =
            DependencyProperty.Register(nameof(YesButtonContent), typeof(object), typeof(MessageBox), new PropertyMetadata("Yes"));
        public static readonly DependencyProperty NoButtonContentProperty =
            DependencyProperty.Register(nameof(NoButtonContent), typeof(object), typeof(MessageBox), new PropertyMetadata("No"));
        public static readonly DependencyProperty CancelButtonContentProperty =
            DependencyProperty.Register(nameof(CancelButtonContent), typeof(object), typeof(MessageBox), new PropertyMetadata("Cancel"));

        public object OkButtonContent { get => GetValue(OkButtonContentProperty); set => SetValue(OkButtonContentProperty, value); }
        public object YesButtonContent { get => GetValue(YesButtonContentProperty); set => SetValue(YesButtonContentProperty, value); }
        public object NoButtonContent { get => GetValue(NoButtonContentProperty); set => SetValue(NoButtonContentProperty, value); }
        public object CancelButtonContent { get => GetValue(CancelButtonContentProperty); set => SetValue(CancelButtonContentProperty, value); }

        public static MessageBoxResult Show(Window owner, string messageText)
        {
            return Show(owner, messageText, string.Empty, MessageBoxButton.OK, MessageBoxImage.None, MessageBoxResult.None, null);
        }

        public static MessageBoxResult Show(string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, Style messageBoxStyle)
        {
            return Show(null, messageText, caption, button, icon, defaultResult, messageBoxStyle);
        }

        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, Style messageBoxStyle)
        {
            var box = new MessageBox();
            if (messageBoxStyle != null)
                box.Style = messageBoxStyle;

            // what the window returns when it is closed without a button (Escape, the close box)
            MessageBoxResult result = button == MessageBoxButton.YesNo ? MessageBoxResult.No
                : button == MessageBoxButton.OK ? MessageBoxResult.OK : MessageBoxResult.Cancel;
            var window = new Window
            {
                Title = caption ?? string.Empty,
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
                Owner = owner,
                Content = box,
            };

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            void addButton(object content, MessageBoxResult buttonResult)
            {
                var b = new Button { Content = content, MinWidth = 80, Margin = new Thickness(5, 0, 0, 0), IsDefault = buttonResult == defaultResult, IsCancel = buttonResult == MessageBoxResult.Cancel };
                b.Click += (s, e) => { result = buttonResult; window.Close(); };
                buttons.Children.Add(b);
            }
            switch (button)
            {
                case MessageBoxButton.OK:
                    addButton(box.OkButtonContent, MessageBoxResult.OK);
                    break;
                case MessageBoxButton.OKCancel:
                    addButton(box.OkButtonContent, MessageBoxResult.OK);
                    addButton(box.CancelButtonContent, MessageBoxResult.Cancel);
                    break;
                case MessageBoxButton.YesNo:
                    addButton(box.YesButtonContent, MessageBoxResult.Yes);
                    addButton(box.NoButtonContent, MessageBoxResult.No);
                    break;
                case MessageBoxButton.YesNoCancel:
                    addButton(box.YesButtonContent, MessageBoxResult.Yes);
                    addButton(box.NoButtonContent, MessageBoxResult.No);
                    addButton(box.CancelButtonContent, MessageBoxResult.Cancel);
                    break;
            }

            var panel = new DockPanel { Margin = new Thickness(12), MaxWidth = 600 };
            DockPanel.SetDock(buttons, Dock.Bottom);
            panel.Children.Add(buttons);
            panel.Children.Add(new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 0, 0, 12),
                Content = new TextBlock { Text = messageText, TextWrapping = TextWrapping.Wrap },
            });
            box.Content = panel;

            window.ShowDialog();
            return result;
        }
    }
}
