using System.Buffers;
using System.Drawing;

namespace Zalsavex.Plugin.Core.Extensions;

/// <summary>
/// Provides extension methods for <see cref="Image"/>.
/// </summary>
public static class ImageExtensions
{
  /// <summary>
  /// Converts an <see cref="Image"/> to a <see cref="ReadOnlySequence{T}"/>.
  /// </summary>
  /// <param name="image">The <see cref="Image"/> to convert.</param>
  /// <returns>A read-only sequence of bytes representing the image.</returns>
  public static ReadOnlySequence<byte> ToByteSequence(this Image image)
  {
    // The argument is checked eagerly. The PNG is then encoded in full before the sequence is
    // returned.
    image.ThrowIfNull(nameof(image));

    return new ReadOnlySequence<byte>(ImageToByteSegment(image));
  }

  /// <summary>
  /// Retrieves the size of an image file.
  /// </summary>
  /// <param name="imagePath">The path to the image file.</param>
  /// <returns>The size of the image file.</returns>
  public static Size GetImageSizeByPath(this string imagePath)
  {
    imagePath.ThrowIfNull(nameof(imagePath));

    using var imageStream = new FileStream(
      imagePath,
      FileMode.Open,
      FileAccess.Read,
      FileShare.Read);

    // Passing false for the validation flag loads only what is needed for the dimensions, which is
    // cheaper for large files.
    using var image = Image.FromStream(imageStream, false, false);

    return new Size(image.Width, image.Height);
  }

  private static ArraySegment<byte> ImageToByteSegment(Image image)
  {
    using var stream = new MemoryStream();

    image.Save(stream, System.Drawing.Imaging.ImageFormat.Png);

    // TryGetBuffer fails only when a stream's buffer is not exposed. A stream made with the
    // parameterless constructor always exposes it. The segment covers just the written bytes, not
    // the spare capacity.
    return stream.TryGetBuffer(out var arraySegment)
      ? arraySegment
      : throw new UnauthorizedAccessException(
        "Failed to get buffer from memory stream.");
  }
}
