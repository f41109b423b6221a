/*
 * Turns a System.Drawing image into PNG bytes wrapped as a read-only sequence, and reads an image
 * file's pixel size without keeping the file open. ToByteSequence checks for null and hands the
 * encoding to ImageToByteSegment, while GetImageSizeByPath works directly from a path.
 */
using System.Drawing.Imaging;
using System.Drawing;
using System.Buffers;

namespace Zalsavex.Plugin.Core.Extensions;

public static class ImageExtensions
{
    public static ReadOnlySequence<byte> ToByteSequence(this Image image)
    {
        ValidationExtensions.ThrowIfNull(image, nameof(image));
        ArraySegment<byte> imageSegment = ImageToByteSegment(image);
        return new ReadOnlySequence<byte>(imageSegment);
    }

    public static Size GetImageSizeByPath(this string imagePath)
    {
        ValidationExtensions.ThrowIfNull(imagePath, nameof(imagePath));

        using FileStream stream = new FileStream(imagePath, FileMode.Open, FileAccess.Read, FileShare.Read);
        using Image image = Image.FromStream(stream, useEmbeddedColorManagement: false, validateImageData: false);
        return new Size(image.Width, image.Height);
    }

    private static ArraySegment<byte> ImageToByteSegment(Image image)
    {
        using var ms = new MemoryStream();
        image.Save(ms, ImageFormat.Png);

        // The segment wraps the stream's internal buffer rather than a copied array, and spans
        // only the PNG bytes written.
        if (ms.TryGetBuffer(out var segment))
        {
            return segment;
        }
        else
        {
            throw new UnauthorizedAccessException("Failed to get buffer from memory stream.");
        }
    }
}
