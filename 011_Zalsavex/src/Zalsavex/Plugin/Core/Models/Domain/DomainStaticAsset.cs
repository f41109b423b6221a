namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// An asset held as a file (an image, a rendered view), stored in its property blob
/// representations. Width and Height are the image size in target units.
/// </summary>
public class DomainStaticAsset : DomainAsset
{
    public DomainMimeType MimeType { get; set; }

    public string? Category { get; set; }

    public DomainRepresentation[]? PropertyBlobRepresentations { get; set; }

    public double? Width { get; set; }

    public double? Height { get; set; }
}
