/*
 * Encodes an Image as PNG bytes wrapped in a ReadOnlySequence, and reads an image file's pixel
 * width and height from disk. Encoding goes through a MemoryStream whose internal buffer is
 * exposed as an ArraySegment rather than copied out with ToArray.
 */
using System;
using System.Buffers;
using System.Drawing;
using System.IO;
using System.Drawing.Imaging;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Core.Extensions
{
    public static class ImageExtensions
    {
        public static ReadOnlySequence<byte> ToByteSequence(this Image image)
        {
            image.ThrowIfNull(nameof(image));
            var byteSegment = ImageToByteSegment(image);

            return new ReadOnlySequence<byte>(byteSegment);
        }

        public static Size GetImageSizeByPath(this string imagePath)
        {
            imagePath.ThrowIfNull(nameof(imagePath));
            using var fileStream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            // Passing false for both flags loads the image without embedded color management and
            // without validating the image data.
            using var image = Image.FromStream(fileStream, false, false);
            return new Size(image.Width, image.Height);
        }

        private static ArraySegment<byte> ImageToByteSegment(Image image)
        {
            using var stream = new MemoryStream();
            image.Save(stream, ImageFormat.Png);

            ArraySegment<byte> byteSegment;
            // TryGetBuffer succeeds for a MemoryStream made with the parameterless constructor,
            // and the segment covers only the written bytes; the array stays usable after the
            // stream is disposed.
            if (stream.TryGetBuffer(out byteSegment))
                return byteSegment;

            throw new UnauthorizedAccessException("Failed to get buffer from memory stream.");
        }
    }
}
