/*
 * Turns raw cursor bytes into a WPF Cursor, disposing the wrapping stream once construction
 * returns.
 */
using System.IO;
using System.Windows.Input;

namespace ImageLib
{
    public static class Cursors
    {
        public static Cursor GetCursor(byte[] cursorData)
        {
            using (var ms = new MemoryStream(cursorData))
            {
                return new Cursor(ms);
            }
        }
    }
}
