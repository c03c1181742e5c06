/*
 * Turns a press-and-hold on an element into an awaitable true or false by racing a DispatcherTimer
 * against the element's PreviewMouseUp. Whichever fires first stops the timer and completes the
 * task.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace CommonLib.HelperCode
{
    public static class UiExtensions
    {
        /// <summary>
        /// Completes with true if the element is held for the given duration, false if released before that.
        /// </summary>
        public static Task<bool> TouchHold(this FrameworkElement element, TimeSpan duration)
        {
            var timer = new DispatcherTimer();
            var task = new TaskCompletionSource<bool>();
            timer.Interval = duration;

            MouseButtonEventHandler touchUpHandler = null;
            touchUpHandler = (sender, e) =>
            {
                element.PreviewMouseUp -= touchUpHandler;
                timer.Stop();
                // If a mouse-up arrives after the task has already completed, SetResult
                // would throw InvalidOperationException on it.
                if (!task.Task.IsCompleted)
                {
                    task.SetResult(false);
                }
            };
            element.PreviewMouseUp += touchUpHandler;

            timer.Tick += (sender, e) =>
            {
                // Once the hold succeeds, later mouse-ups on this element no longer reach this
                // gesture.
                element.PreviewMouseUp -= touchUpHandler;
                timer.Stop();
                // No guard is needed here, because a release has already stopped the timer before
                // any Tick could run.
                task.SetResult(true);
            };

            timer.Start();
            return task.Task;
        }
    }
}
