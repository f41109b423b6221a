/*
 * Describes one stored representation by URI, MIME type string, tags and optional in-memory bytes.
 */
using Almetia.UserManagement.Common.Model;
using System.Buffers;

namespace Almetia.Core.Model;

public class Representation : IRepresentation
{
    public Guid? RepresentationId { get; set; }
    public Uri? Uri { get; set; }
    public string? MimeType { get; set; }
    public string? SignedUri { get; set; }
    public Dictionary<string, string>? Tags { get; set; }
    public ReadOnlySequence<byte>? Data { get; set; }
    public User? CreatedByUser { get; set; }
    public DateTime? CreatedTimestamp { get; set; }

    /// <summary>
    /// Always returns an array, empty when there is no data; a present sequence is copied into a
    /// new array.
    /// </summary>
    public byte[] ToDataBytes() => Data.HasValue ? Data.Value.ToArray() : [];
    public bool HasByteData() => Data.HasValue && !Data.Value.IsEmpty;
}
