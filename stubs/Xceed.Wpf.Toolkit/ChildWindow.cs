// Stand-in for the Xceed WPF toolkit's ChildWindow: a panel inside its parent that Show makes visible
// and Close hides again (hidden until shown), with the toolkit's Closing/Closed events.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace Xceed.Wpf.Toolkit
{
    public class ChildWindow : ContentControl
    {
        public ChildWindow()
        {
            Visibility = Visibility.Collapsed;
        }

        public event CancelEventHandler Closing;
        public event EventHandler Closed;

        /// <summary> Kept for callers; the stand-in draws no window chrome of its own. </summary>
        public WindowStyle WindowStyle { get; set; } = WindowStyle.SingleBorderWindow;

        public void Show()
        {
            Visibility = Visibility.Visible;
        }

        public void Close()
        {
            var closing = new CancelEventArgs();
            Closing?.Invoke(this, closing);
            if (closing.Cancel)
                return;
            Visibility = Visibility.Collapsed;
            Closed?.Invoke(this, EventArgs.Empty);
        }
    }
}
