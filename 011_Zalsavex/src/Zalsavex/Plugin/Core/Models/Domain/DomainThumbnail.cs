namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// Image bytes of an asset thumbnail; a missing MimeType is sent as PNG.
/// </summary>
public class DomainThumbnail
{
    public byte[]? Data { get; set; }

    public DomainMimeType? MimeType { get; set; }
}
