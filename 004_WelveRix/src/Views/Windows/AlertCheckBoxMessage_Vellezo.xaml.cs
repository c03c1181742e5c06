/*
 * Embedded version of the checkbox message box, hosted in a toolkit ChildWindow that the owner
 * must assign to ContainerWindow before Show is called. Show resets the text, the checkbox and the
 * stored result, then chooses the buttons and window frame. It hooks the child window's Closed
 * event and opens the window without blocking. Only OK records a result, so every other way of
 * closing is reported as Cancel together with the checkbox state.
 */
using System;

using System.Windows;
using System.Windows.Controls;

using WelveRix.Controls;
using CommonWindows.HelperCode;

using CommonLib;
using Xceed.Wpf.Toolkit;

namespace WelveRix.Views.Windows
{
    public partial class AlertCheckBoxMessage_Vellezo : UserControl
    {
        public AlertCheckBoxMessage_Vellezo()
        {
            InitializeComponent();
            // Binding the control to itself lets the markup bind Message and CheckBoxMessage by
            // plain path.
            this.DataContext = this;
        }

        public static readonly DependencyProperty ContainerWindowProperty =
            DependencyProperty.Register("ContainerWindow", typeof(ChildWindow), typeof(AlertCheckBoxMessage_Vellezo));

        public ChildWindow ContainerWindow
        {
            get { return (ChildWindow)GetValue(ContainerWindowProperty); }
            set { SetValue(ContainerWindowProperty, value); }
        }

        public static readonly DependencyProperty MessageProperty =
            DependencyProperty.Register("Message", typeof(string), typeof(AlertCheckBoxMessage_Vellezo), new PropertyMetadata(string.Empty));

        public string Message
        {
            get { return (string)GetValue(MessageProperty); }
            set { SetValue(MessageProperty, value); }
        }

        public static readonly DependencyProperty CheckBoxMessageProperty =
            DependencyProperty.Register("CheckBoxMessage", typeof(string), typeof(AlertCheckBoxMessage_Vellezo), new PropertyMetadata(string.Empty));

        public string CheckBoxMessage
        {
            get { return (string)GetValue(CheckBoxMessageProperty); }
            set { SetValue(CheckBoxMessageProperty, value); }
        }

        public void Show(string message, string checkBoxMessage, MessageBoxButton buttons, Action<MessageBoxResult, bool> onClose = null)
        {
            Message = message;
            CheckBoxMessage = checkBoxMessage;
            // The same instance can be shown again, so the box is cleared rather than keeping the
            // last answer.
            checkBoxMsg.IsChecked = false;
            _onClose = onClose;
            _closeMode = null;

            // Cancel is hidden first and shown only for OKCancel, which is also the only case that
            // gets a bordered window; any other value leaves a borderless window with just OK.
            CancelButton.Visibility = Visibility.Hidden;
            ContainerWindow.WindowStyle = WindowStyle.None;
            switch (buttons)
            {
                case MessageBoxButton.OK:
                    OKButton.Visibility = Visibility.Visible;
                    break;
                case MessageBoxButton.OKCancel:
                    OKButton.Visibility = CancelButton.Visibility = Visibility.Visible;
                    ContainerWindow.WindowStyle = WindowStyle.SingleBorderWindow;
                    break;
            }

            // Removing the handler before adding it stops repeated Show calls from stacking
            // handlers and running the callback more than once.
            ContainerWindow.Closed -= closed;
            ContainerWindow.Closed += closed;
            // The window opens without blocking, and the answer arrives later through onClose.
            ContainerWindow.Show();
        }

        private void buttonOk_Click(object sender, RoutedEventArgs e)
        {
            _closeMode = MessageBoxResult.OK;
            ContainerWindow.Close();
        }

        /// <summary>
        /// No result is stored here, so closed reports Cancel.
        /// </summary>
        private void buttonClose_Click(object sender, RoutedEventArgs args)
        {
            ContainerWindow.Close();
        }

        private void closed(object sender, EventArgs e)
        {
            if (_onClose != null)
                _onClose(_closeMode ?? MessageBoxResult.Cancel, checkBoxMsg.IsChecked.GetValueOrDefault());
        }

        Action<MessageBoxResult, bool> _onClose;
        MessageBoxResult? _closeMode = null;
    }
}
