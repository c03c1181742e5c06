/*
 * A touch-friendly text box that wraps an inner text box and republishes its settings as
 * dependency properties for the control's markup to bind. Focus on the outer control is forwarded
 * to the inner box, and a mouse press opens the on-screen keyboard. Typed text is copied into Text
 * when a key is released, and the TextChanged action runs on every change of the inner box's text.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Controls.Primitives;

namespace WelveRix.Controls
{
    public partial class CtrlTextBox
    {
        public CtrlTextBox()
        {
            InitializeComponent();
            // Height is NaN unless the control's own markup set it. A Height given where the
            // control is used is applied after this constructor and replaces the 30.
            if (double.IsNaN(Height))
                Height = 30;
            GotFocus += ctrlTextBox_GotFocus;
        }

        /// <summary>
        /// Without this forwarding, tabbing to or focusing the outer control would leave the caret
        /// outside the editable inner box. Non-focusable instances are skipped.
        /// </summary>
        void ctrlTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (Focusable)
                InnerTextBlock.Focus();
        }

        #region Properties

        #region VerticalScrollBarVisibility
        public ScrollBarVisibility VerticalScrollBarVisibility
        {
            get { return (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); }
            set { SetValue(VerticalScrollBarVisibilityProperty, value); }
        }
        public static readonly DependencyProperty VerticalScrollBarVisibilityProperty =
            DependencyProperty.Register("VerticalScrollBarVisibility",
                typeof(ScrollBarVisibility), typeof(CtrlTextBox), new PropertyMetadata(ScrollBarVisibility.Disabled));
        #endregion

        #region HorizontalScrollBarVisibility
        public ScrollBarVisibility HorizontalScrollBarVisibility
        {
            get { return (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); }
            set { SetValue(HorizontalScrollBarVisibilityProperty, value); }
        }
        public static readonly DependencyProperty HorizontalScrollBarVisibilityProperty =
            DependencyProperty.Register("HorizontalScrollBarVisibility",
                typeof(ScrollBarVisibility), typeof(CtrlTextBox), new PropertyMetadata(ScrollBarVisibility.Disabled));
        #endregion

        #region TextWrapping
        public TextWrapping TextWrapping
        {
            get { return (TextWrapping)GetValue(TextWrappingProperty); }
            set { SetValue(TextWrappingProperty, value); }

        }
        public static readonly DependencyProperty TextWrappingProperty =
            DependencyProperty.Register("TextWrapping",
                typeof(TextWrapping), typeof(CtrlTextBox), new PropertyMetadata(TextWrapping.NoWrap));
        #endregion

        #region InnerBackground
        public Brush InnerBackground
        {
            get { return (Brush)GetValue(InnerBackgroundProperty); }
            set { SetValue(InnerBackgroundProperty, value); }
        }
        public static readonly DependencyProperty InnerBackgroundProperty =
            DependencyProperty.Register("InnerBackground",
                typeof(Brush), typeof(CtrlTextBox));
        #endregion

        #region AcceptsReturn
        public bool AcceptsReturn
        {
            get { return (bool)GetValue(AcceptsReturnProperty); }
            set { SetValue(AcceptsReturnProperty, value); }
        }
        public static readonly DependencyProperty AcceptsReturnProperty =
            DependencyProperty.Register("AcceptsReturn",
                typeof(bool), typeof(CtrlTextBox), new PropertyMetadata(false));
        #endregion

        #region MaxLength
        public int MaxLength
        {
            get { return (int)GetValue(MaxLengthProperty); }
            set { SetValue(MaxLengthProperty, value); }
        }
        /// <summary>
        /// Inputs default to 30 characters unless a caller sets MaxLength.
        /// </summary>
        public static readonly DependencyProperty MaxLengthProperty =
            DependencyProperty.Register("MaxLength",
                typeof(int), typeof(CtrlTextBox), new PropertyMetadata(30));
        #endregion

        #region Text
        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }
        /// <summary>
        /// The change callback is empty, so Text itself triggers nothing in this class; the inner
        /// box only sees new values through the markup's bindings.
        /// </summary>
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register("Text",
                typeof(string), typeof(CtrlTextBox), new PropertyMetadata(string.Empty,
                    (a, args) =>
                    {
                    }));
        #endregion

        #region TextChanged
        public Action TextChanged
        {
            get { return (Action)GetValue(TextChangedProperty); }
            set
            {
                SetValue(TextChangedProperty, value);
            }
        }

        /// <summary>
        /// No default is registered, so the action is null until assigned, which the handler checks
        /// before calling it.
        /// </summary>
        public static readonly DependencyProperty TextChangedProperty =
            DependencyProperty.Register("TextChanged",
                typeof(Action), typeof(CtrlTextBox), new PropertyMetadata());

        #endregion
        #endregion

        // Open keyboard automatically on Windows tablets.
        private void innerTextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // The keyboard is opened before focus is moved, so a tap both shows the keyboard and
            // puts the caret in the inner box.
            Singleton.CommunicationsHub.OpenOnScreenKeyboard();
            InnerTextBlock.Focus();
        }

        // I thought TwoWay were bindable by default, but it does not work unless this KeyUp Event is implemented.
        private void InnerTextBlock_KeyUp(object sender, KeyEventArgs e)
        {
            // Text is also updated here, on key release, in addition to the copy made when the
            // inner box's text changes. The comparison skips
            // writes that would change nothing and so raise no needless binding updates.
            if (Text != InnerTextBlock.Text)
                Text = InnerTextBlock.Text;
        }

        private void InnerTextBlock_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The inner box's TextChanged fires as input arrives, before the key-up handler copies
            // the text, so the text is copied here first and the action reads the current Text.
            if (Text != InnerTextBlock.Text)
                Text = InnerTextBlock.Text;
            if (TextChanged != null)
                TextChanged();
        }
    }
}
