using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace ThreeD
{
  /// <summary>
  /// Takes a picture of a window as it is on screen.
  /// </summary>
  public class ScreenCapture
  {
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
      public int Left;
      public int Top;
      public int Right;
      public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

    /// <summary>
    /// The whole window, frame included; pixel (0, 0) is the window's upper left corner.
    /// </summary>
    public Bitmap CaptureWindow(IntPtr handle)
    {
      GetWindowRect(handle, out RECT rect);
      var bitmap = new Bitmap(Math.Max(1, rect.Right - rect.Left), Math.Max(1, rect.Bottom - rect.Top));
      using (var graphics = Graphics.FromImage(bitmap))
      {
        graphics.CopyFromScreen(rect.Left, rect.Top, 0, 0, bitmap.Size);
      }
      return bitmap;
    }
  }
}
