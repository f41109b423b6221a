using Almetia.Core.Model;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.Converters;

public static class SourcePropertiesConverter
{
    /// <summary>
    /// Null in gives null out. The source system and tags travel as their enum names.
    /// </summary>
    public static DomainSourceProperties? ToDomain(SourceProperties? almetia)
    {
        if (almetia is null)
        {
            return null;
        }

        return new DomainSourceProperties
        {
            SourceId = almetia.SourceId,
            SourceSystem = almetia.SourceSystem?.ToString(),
            SourceTags = almetia.SourceTags?.Select(t => t.ToString()).ToArray()
        };
    }

    /// <summary>
    /// Null in gives null out. A source system or tag name that is not a known value is dropped.
    /// </summary>
    public static SourceProperties? ToAlmetia(DomainSourceProperties? domain)
    {
        if (domain is null)
        {
            return null;
        }

        ExternalIdType? sourceSystem = Enum.TryParse<ExternalIdType>(domain.SourceSystem, out var system) ? system : null;
        var sourceTags = domain.SourceTags?
            .Select(t => Enum.TryParse<SourceTagsType>(t, out var tag) ? tag : (SourceTagsType?)null)
            .OfType<SourceTagsType>()
            .ToList();

        return new SourceProperties(domain.SourceId, sourceSystem, sourceTags);
    }
}
