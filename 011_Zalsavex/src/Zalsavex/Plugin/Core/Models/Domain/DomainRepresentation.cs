namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A stored blob (image, glTF, file) that belongs to an object, addressed by its representation id.
/// </summary>
public class DomainRepresentation
{
    public Guid RepresentationId { get; set; }

    public DomainMimeType? MimeType { get; set; }
}
