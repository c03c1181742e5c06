using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace CommonLib.HelperCode
{
    /// <summary>
    /// Runs work on the UI thread: directly when already on it (or when there is no application, as in tests),
    /// otherwise through the application's dispatcher.
    /// </summary>
    public static class DispatcherHelper
    {
        private static Dispatcher uiDispatcher => Application.Current?.Dispatcher;

        public static void RunOnUI(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            var dispatcher = uiDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                action();
            else
                dispatcher.Invoke(action, priority);
        }

        public static T RunOnUI<T>(Func<T> func, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            var dispatcher = uiDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
                return func();
            return dispatcher.Invoke(func, priority);
        }

        public static Task RunOnUIAsync(Action action, DispatcherPriority priority = DispatcherPriority.Normal)
        {
            var dispatcher = uiDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.InvokeAsync(action, priority).Task;
        }
    }
}
