/*
 * Declares an object that reports its representation count and MIME types and pairs the supplied
 * ids with representations and their bytes.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Conversions.Interfaces;

public interface IAlmetiaRepresentable
{
    int RepresentationsQuantity { get; }

    IEnumerable<DomainMimeType> MimeTypes { get; }

    IEnumerable<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>>
        ApplyRepresentationIds(IEnumerable<Guid> representationIds);
}
