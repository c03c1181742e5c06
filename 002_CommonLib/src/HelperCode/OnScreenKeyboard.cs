/*
 * Starts the Windows on-screen keyboard, keeping at most one tracked process, and closes it again;
 * bringToFront calls SetForegroundWindow with a given window handle.
 */
using System;
using System.Runtime.InteropServices;

namespace CommonLib.HelperCode
{
	public static class OnScreenKeyboard
	{
		private static System.Diagnostics.Process _oskProcess;

		[DllImport("USER32.DLL")]
		public static extern bool SetForegroundWindow(IntPtr hWnd);

		public static void Open() {
			// A new keyboard starts only when none is tracked or the tracked one has exited; the
			// old handle is disposed first.
			if (_oskProcess?.HasExited != false)
			{
				_oskProcess?.Dispose();
				_oskProcess = System.Diagnostics.Process.Start("osk.exe");
				try
				{
					System.Windows.Application.Current.MainWindow?.Focus();
				}
				catch { }
			}
		}

		public static void Close() {
			if (_oskProcess?.HasExited == false)
			{
				_oskProcess.Kill();
			}
			_oskProcess?.Dispose();
			_oskProcess = null;
		}

		public static void bringToFront(IntPtr handle)
		{
			if (handle == IntPtr.Zero) return;

			SetForegroundWindow(handle);
		}

	}
}
