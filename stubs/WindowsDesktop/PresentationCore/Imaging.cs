// Stand-in for WPF's image sources (PresentationCore, System.Windows.Media[.Imaging]): a bitmap image keeps the bytes
// of the stream it was initialized from; nothing is decoded or drawn.
using System.IO;

namespace System.Windows.Media
{
    public abstract class ImageSource : Freezable
    {
    }
}

namespace System.Windows.Media.Imaging
{
    public enum BitmapCacheOption
    {
        Default = 0,
        OnDemand = 0,
        OnLoad = 1,
        None = 2,
    }

    public enum BitmapCreateOptions
    {
        None = 0,
    }

    public abstract class BitmapSource : ImageSource
    {
        /// <summary>The image's encoded bytes, read when it was made.</summary>
        public byte[] Data { get; protected set; } = [];

        protected static byte[] ReadAll(Stream stream)
        {
            using var copy = new MemoryStream();
            stream.CopyTo(copy);
            return copy.ToArray();
        }
    }

    public sealed class BitmapFrame : BitmapSource
    {
        private BitmapFrame(byte[] data)
        {
            Data = data;
        }

        public static BitmapFrame Create(Stream bitmapStream, BitmapCreateOptions createOptions, BitmapCacheOption cacheOption) => new(ReadAll(bitmapStream));
    }

    public sealed class BitmapImage : BitmapSource
    {
        private bool initializing;

        public Stream? StreamSource { get; set; }

        public BitmapCacheOption CacheOption { get; set; }

        public void BeginInit() => initializing = true;

        public void EndInit()
        {
            if (!initializing || StreamSource == null)
            {
                throw new InvalidOperationException("Property 'UriSource' or property 'StreamSource' must be set.");
            }

            initializing = false;
            Data = ReadAll(StreamSource);
        }
    }
}
