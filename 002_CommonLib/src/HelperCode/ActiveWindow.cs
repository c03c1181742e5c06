/*
 * Finds the WPF window the user is working in, running on the UI thread and matching loaded
 * application windows against the Win32 foreground and active window handles.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;

namespace CommonLib.HelperCode {
	public static class ActiveWindow {
		[DllImport("user32.dll")]
		private static extern IntPtr GetActiveWindow();

		[DllImport("user32.dll")]
		private static extern IntPtr GetForegroundWindow();

		public static Window Get => DispatcherHelper.RunOnUI(() => {
			// Returns null when the process has no WPF Application object.
			if (Application.Current == null)
				return null;
			var active = GetActiveWindow();
			var foreground = GetForegroundWindow();

			var window = Application.Current.Windows?.OfType<Window>().Where(w => w.IsLoaded).OrEmptyIfNull();

			Window result = null;

			// The lookup order is foreground handle, then this thread's active handle, then the
			// first window reporting IsActive, and finally MainWindow; each later step runs only
			// when the earlier ones found nothing.
			if (foreground != IntPtr.Zero) result = window.FirstOrDefault(window => new WindowInteropHelper(window).Handle == foreground);
			if (result == null && active != IntPtr.Zero) result = window.FirstOrDefault(window => new WindowInteropHelper(window).Handle == active);

			if (result == null) result = window.FirstOrDefault(window => window.IsActive);

			return result ?? Application.Current.MainWindow;
		});
	}
}
