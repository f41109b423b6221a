/*
 * Describes one stored representation: its optional id, a Uri plus a signed Uri kept as a string,
 * MIME type, string tags, creator and creation time. It may also hold optional in-memory bytes,
 * which ToDataBytes and HasByteData expose.
 */
using System;
using System.Buffers;
using System.Collections.Generic;

using Almetia.UserManagement.Common.Model;

namespace Almetia.Core.Model
{
    public interface IRepresentation
    {
        Guid? RepresentationId { get; set; }
        Uri Uri { get; set; }
        string MimeType { get; set; }
        string SignedUri { get; set; }
        Dictionary<string, string> Tags { get; set; }
        User CreatedByUser { get; set; }
        DateTime? CreatedTimestamp { get; set; }
        ReadOnlySequence<byte>? Data { get; set; }
        byte[] ToDataBytes();
        bool HasByteData();
    }
}
