using System;
using System.Windows.Media.Imaging;
using CommonLib.HelperCode;
using System.Windows;
using System.IO;

namespace CommonWindows
{
    /// <summary>
    /// Extensions and static methods for working with the Windows clipboard.
    /// </summary>
    static public class ClipboardHelpers
    {
        public static void CopyImageFromFile_ThenDeleteFile (string fileThatWillBeDeleted)
        {
            Clipboard.SetImage(((BitmapSource)BitmapHelpers.BitmapFromUri(new Uri(fileThatWillBeDeleted))).Clone());
            File.Delete(fileThatWillBeDeleted);
        }
    }
}
