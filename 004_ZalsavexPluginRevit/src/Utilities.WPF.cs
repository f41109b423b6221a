/*
 * Turns encoded image bytes into a frozen WPF BitmapImage.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using WinFormsCheckBox = System.Windows.Forms.CheckBox;

namespace Zalsavex.Plugin.Revit
{
    public static class Utilities
    {
        public static BitmapImage ReadBitmapImage(byte[] data)
        {
            using var ms = new MemoryStream(data);

            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = ms;
            // OnLoad decodes everything during EndInit, so disposing the stream afterwards is
            // fine; Freeze lets other threads use the bitmap.
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();

            return bitmap;
        }
    }
}
