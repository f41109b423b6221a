using System.IO;
using System.Windows.Media.Imaging;

namespace Zalsavex.Plugin.Revit
{
    /// <summary>
    /// Helpers for loading WPF images from embedded byte data.
    /// </summary>
    public static class Utilities
    {
        /// <summary>
        /// Reads an image from a byte array and converts it to a BitmapImage for WPF use.
        /// </summary>
        public static BitmapImage ReadBitmapImage(byte[] data)
        {
            using (var ms = new MemoryStream(data))
            {
                var img = new BitmapImage();
                img.BeginInit();
                img.StreamSource = ms;
                // OnLoad decodes the whole image during EndInit, so the stream can be disposed
                // when this method returns.
                img.CacheOption = BitmapCacheOption.OnLoad;
                img.EndInit();
                // Freezing makes the image read-only and usable from threads other than the one
                // that created it.
                img.Freeze();
                return img;
            }
        }
    }
}
