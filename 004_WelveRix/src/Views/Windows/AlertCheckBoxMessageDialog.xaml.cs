/*
 * Shows a modal message box whose text, checkbox label and checkbox state come from dependency
 * properties bound in the markup. Only the buttons the caller asks for are made visible. The
 * static ShowDialog builds the window, stores the callback, reveals the buttons, then blocks until
 * the window closes. Each button stores its result in _closeMode before closing, and the Closed
 * handler passes that result and the checkbox state to the callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WelveRix.Controls;
using CommonWindows.HelperCode;

namespace WelveRix.Views.Windows
{
    public partial class AlertCheckBoxMessageDialog : WindowBase
    {
        public AlertCheckBoxMessageDialog()
        {
            InitializeComponent();

            // Removing the handler before adding it keeps it registered once, so the callback runs
            // once per close.
            Closed -= closed;
            Closed += closed;
        }

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string), typeof(AlertCheckBoxMessageDialog), new PropertyMetadata(string.Empty));

        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        public static readonly DependencyProperty CheckBoxMessageProperty =
            DependencyProperty.Register("CheckBoxMessage", typeof(string), typeof(AlertCheckBoxMessageDialog), new PropertyMetadata(string.Empty));

        public string CheckBoxMessage
        {
            get { return (string)GetValue(CheckBoxMessageProperty); }
            set { SetValue(CheckBoxMessageProperty, value); }
        }

        public static readonly DependencyProperty CheckBoxValueProperty =
            DependencyProperty.Register("CheckBoxValue", typeof(bool), typeof(AlertCheckBoxMessageDialog), new PropertyMetadata(false));

        public bool CheckBoxValue
        {
            get { return (bool)GetValue(CheckBoxValueProperty); }
            set { SetValue(CheckBoxValueProperty, value); }
        }

        /// <summary>
        /// The caller gets its answer only through onClose, which receives the button pressed
        /// (Cancel if none) and whether the box was ticked.
        /// </summary>
        public static void ShowDialog(string message, string checkBoxMessage, string title, MessageBoxButton buttons, Action<MessageBoxResult, bool> onClose = null)
        {
            var messageBox = new AlertCheckBoxMessageDialog { Message = message, CheckBoxMessage = checkBoxMessage, Title = title, _onClose = onClose };
            messageBox._closeMode = null;
            messageBox.setButtonVisibility(buttons);
            messageBox.ShowDialog();
        }

        /// <summary>
        /// Every button starts collapsed in the markup, and each case shows only the buttons it
        /// names; for example, YesNo leaves OK and Cancel hidden.
        /// </summary>
        void setButtonVisibility(MessageBoxButton buttons)
        {
            switch (buttons)
            {
                case MessageBoxButton.YesNo:
                    YesButton.Visibility = NoButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.YesNoCancel:
                    YesButton.Visibility = NoButton.Visibility = CancelButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.OK:
                    OKButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.OKCancel:
                    OKButton.Visibility = CancelButton.Visibility = Visibility.Visible;
                    break;
            }
        }

        Action<MessageBoxResult, bool> _onClose;
        /// <summary>
        /// This stays null until a button is pressed, so closing by the window frame leaves it null
        /// and closed reports Cancel.
        /// </summary>
        MessageBoxResult? _closeMode = null;


        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            _closeMode = MessageBoxResult.OK;
            Close();
        }

        private void buttonYes_Click(object sender, RoutedEventArgs e)
        {
            _closeMode = MessageBoxResult.Yes;
            Close();
        }


        private void buttonNo_Click(object sender, RoutedEventArgs e)
        {
            _closeMode = MessageBoxResult.No;
            Close();
        }

        private void buttonClose_Click(object sender, RoutedEventArgs args)
        {
            _closeMode = MessageBoxResult.Cancel;
            Close();
        }

        private void closed(object sender, EventArgs e)
        {
            // CheckBoxValue is bound two-way to the checkbox, so it holds the box's final state at
            // this point.
            if (_onClose != null)
                _onClose(_closeMode ?? MessageBoxResult.Cancel, CheckBoxValue);
        }
    }
}
