/*
 * Asks the user for one line of text in a child window and hands the text, together with how the
 * window was closed, to a callback. Show sets the question, the validator and the starting text,
 * picks which buttons and border to show, hooks the window's Closed event and focuses the text
 * box. Every change to Text is passed to the validator, and the closed handler reports OK only
 * when the OK button was used.
 */
using WelveRix.Singleton;
using System;
using System.Windows;
using System.Windows.Controls;
using Xceed.Wpf.Toolkit;
using Xceed.Wpf.Toolkit.Primitives;

namespace WelveRix.Views.Windows {
    /// <summary>
    /// Interaction logic for RequestTextPage_Vellezo.xaml
    /// </summary>
    public partial class RequestTextPage : UserControl {
        public static readonly DependencyProperty ContainerWindowProperty =
            DependencyProperty.Register("ContainerWindow", typeof(ChildWindow), typeof(RequestTextPage));

        public ChildWindow ContainerWindow {
            get { return (ChildWindow)GetValue(ContainerWindowProperty); }
            set { SetValue(ContainerWindowProperty, value); }
        }

        public static readonly DependencyProperty QuestionProperty =
            DependencyProperty.Register("Question", typeof(string), typeof(RequestTextPage), new PropertyMetadata("Please enter:"));

        public string Question {
            get { return (string)GetValue(QuestionProperty); }
            set { SetValue(QuestionProperty, value); }
        }


        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text", typeof(string), typeof(RequestTextPage), new FrameworkPropertyMetadata(string.Empty, OnTextChanged));

        public string Text {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        /// <summary>
        /// Runs on every change of Text, including the one made by Show, and passes the new value
        /// to the validator given to Show, if there is one.
        /// </summary>
        public static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) {
            RequestTextPage requestTextPage = d as RequestTextPage;
            if (requestTextPage._errorCheck != null)
                requestTextPage._errorCheck(e.NewValue as string);
        }


        public static readonly DependencyProperty ErrorProperty = DependencyProperty.Register("Error", typeof(string), typeof(RequestTextPage));
        public string Error {
            get { return (string)GetValue(ErrorProperty); }
            set { SetValue(ErrorProperty, value); }
        }



        private Action<string> _errorCheck;
        private Action<MessageBoxResult, string> _onClose;
        /// <summary>
        /// Null until the OK button sets it; any other way of closing is reported as Cancel.
        /// </summary>
        private MessageBoxResult? _closeMode;

        public RequestTextPage() {
            InitializeComponent();
            DataContext = this;//bind the controls to this code behind for updates
        }

        public void Show(string question, string defaultValue, MessageBoxButton buttons, Action<string> onUpdate = null, Action<MessageBoxResult, string> onClose = null, int maxLength = 0) {
            Question = question;
            _errorCheck = onUpdate;
            // The validator is stored first so that it sees the default value; if defaultValue
            // equals the current Text, nothing changes and the validator is not called.
            Text = defaultValue;
            _onClose = onClose;
            _closeMode = null;

            // Both buttons start hidden and the window has no border; OK shows only the OK button,
            // OKCancel shows both buttons and a bordered window, and any other MessageBoxButton
            // value leaves no button visible.
            OKButton.Visibility = CancelButton.Visibility = System.Windows.Visibility.Hidden;
            ContainerWindow.WindowStyle = WindowStyle.None;
            switch (buttons) {
            case MessageBoxButton.OK:
                OKButton.Visibility = System.Windows.Visibility.Visible;
                break;
            case MessageBoxButton.OKCancel:
                OKButton.Visibility = CancelButton.Visibility = System.Windows.Visibility.Visible;
                ContainerWindow.WindowStyle = WindowStyle.SingleBorderWindow;
                break;
            }

            // Removing before adding keeps a single Closed subscription when the same window is
            // shown again.
            ContainerWindow.Closed -= closed;
            ContainerWindow.Closed += closed;

            ContainerWindow.Show();

            CommunicationsHub.OpenOnScreenKeyboard();
            ctrlTextBox.InnerTextBlock.Focus();
            ctrlTextBox.InnerTextBlock.SelectionStart = ctrlTextBox.InnerTextBlock.Text.Length;
            ctrlTextBox.InnerTextBlock.SelectionLength = 0;

            // Zero keeps the text box's current limit; a limit over 30 also hides the horizontal
            // scroll bar.
            if (maxLength != 0) {
                ctrlTextBox.MaxLength = maxLength;
                if (maxLength > 30) {
                    ctrlTextBox.HorizontalScrollBarVisibility = ScrollBarVisibility.Hidden;
                }
            }
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e) {
            _closeMode = MessageBoxResult.OK;
            ContainerWindow.Close();
        }

        private void buttonClose_Click(object sender, RoutedEventArgs args) {
            ContainerWindow.Close();
        }

        private void closed(object sender, EventArgs e) {
            if (_onClose != null) {
                // The current text is passed for Cancel as well as for OK.
                _onClose(_closeMode ?? MessageBoxResult.Cancel, Text);
            }
        }
    }
}
