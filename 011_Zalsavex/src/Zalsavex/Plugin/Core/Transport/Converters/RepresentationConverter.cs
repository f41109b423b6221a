using Almetia.Core.Model;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.Converters;

public static class RepresentationConverter
{
    /// <summary>
    /// Representations without an id are dropped; a null sequence gives an empty one.
    /// </summary>
    public static IEnumerable<DomainRepresentation> ToDomain(IEnumerable<IRepresentation>? representations)
    {
        // The result is lazy: the input is walked again each time the result is enumerated, and a
        // null entry is skipped like one without an id.
        return (representations ?? Enumerable.Empty<IRepresentation>())
            .Where(r => r?.RepresentationId is not null)
            .Select(r => new DomainRepresentation
            {
                RepresentationId = r.RepresentationId!.Value,
                MimeType = string.IsNullOrEmpty(r.MimeType) ? null : r.MimeType.ToDomainMimeType()
            });
    }

    public static IEnumerable<IRepresentation> ToAlmetia(IEnumerable<DomainRepresentation>? representations)
    {
        return (representations ?? Enumerable.Empty<DomainRepresentation>())
            .Where(r => r is not null)
            .Select(r => (IRepresentation)new Representation
            {
                RepresentationId = r.RepresentationId,
                MimeType = r.MimeType.ToMimeStringOrEmpty()
            });
    }
}
