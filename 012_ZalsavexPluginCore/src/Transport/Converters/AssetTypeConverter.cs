using System;
using System.Collections.Generic;
using System.Linq;
using AlmetiaObjectType = Almetia.Core.Model.AlmetiaObjectType;
using DomainObjectType = Zalsavex.Plugin.Core.Models.Domain.DomainAssetType;

namespace Zalsavex.Plugin.Core.Transport.Converters;

/// <summary>
/// Provides methods to convert between DomainObjectType and AlmetiaObjectType.
/// </summary>
public static class AssetTypeConverter
{
    /// <summary>
    /// Converts a DomainObjectType to AlmetiaObjectType.
    /// </summary>
    /// <param name="domainType">The domain object type to convert.</param>
    /// <returns>The corresponding Almetia object type.</returns>
    public static AlmetiaObjectType ToAlmetia(DomainObjectType domainType)
    {
        // Every member is mapped by name, not by value, so the two enums may number their members
        // differently. A member added to one side and not the other throws here.
        return domainType switch
        {
            DomainObjectType.Assembly => AlmetiaObjectType.Assembly,
            DomainObjectType.Model => AlmetiaObjectType.Model,
            DomainObjectType.Group => AlmetiaObjectType.Group,
            DomainObjectType.Component => AlmetiaObjectType.Component,
            DomainObjectType.Feature => AlmetiaObjectType.Feature,
            DomainObjectType.Reference => AlmetiaObjectType.Reference,
            DomainObjectType.Mark => AlmetiaObjectType.Mark,
            _ => throw new ArgumentOutOfRangeException(nameof(domainType), domainType, "Unexpected domain asset type.")
        };
    }

    /// <summary>
    /// Converts a collection of DomainObjectType to AlmetiaObjectType.
    /// </summary>
    /// <param name="domainTypes">The collection of domain object types to convert.</param>
    /// <returns>The corresponding collection of Almetia object types.</returns>
    public static IEnumerable<AlmetiaObjectType> ToAlmetia(IEnumerable<DomainObjectType> domainTypes)
    {
        // A null input yields an empty sequence rather than null. The result is lazy, so an
        // unmapped member only throws when the sequence is enumerated.
        return domainTypes?.Select(ToAlmetia) ?? Enumerable.Empty<AlmetiaObjectType>();
    }

    /// <summary>
    /// Converts an AlmetiaObjectType to DomainObjectType.
    /// </summary>
    /// <param name="almetiaType">The Almetia object type to convert.</param>
    /// <returns>The corresponding domain object type.</returns>
    public static DomainObjectType ToDomain(AlmetiaObjectType almetiaType)
    {
        // This is the exact inverse of the domain-to-Almetia switch. An Almetia type the plugin does not
        // know throws instead of being dropped.
        return almetiaType switch
        {
            AlmetiaObjectType.Assembly => DomainObjectType.Assembly,
            AlmetiaObjectType.Model => DomainObjectType.Model,
            AlmetiaObjectType.Group => DomainObjectType.Group,
            AlmetiaObjectType.Component => DomainObjectType.Component,
            AlmetiaObjectType.Feature => DomainObjectType.Feature,
            AlmetiaObjectType.Reference => DomainObjectType.Reference,
            AlmetiaObjectType.Mark => DomainObjectType.Mark,
            _ => throw new ArgumentOutOfRangeException(nameof(almetiaType), almetiaType, "Unexpected Almetia object type.")
        };
    }

    /// <summary>
    /// Converts a collection of AlmetiaObjectType to DomainObjectType.
    /// </summary>
    /// <param name="almetiaTypes">The collection of Almetia object types to convert.</param>
    /// <returns>The corresponding collection of domain object types.</returns>
    public static IEnumerable<DomainObjectType> ToDomain(IEnumerable<AlmetiaObjectType> almetiaTypes)
    {
        // As in the other direction, a null input gives an empty result, and any out-of-range
        // member throws only once the sequence is enumerated.
        return almetiaTypes?.Select(ToDomain) ?? Array.Empty<DomainObjectType>();
    }
}
