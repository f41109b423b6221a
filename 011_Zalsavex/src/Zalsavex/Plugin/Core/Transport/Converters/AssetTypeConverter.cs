using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.Converters;

/// <summary>
/// Converts between domain model and Almetia object types.
/// </summary>
public static class AssetTypeConverter
{
    /// <summary>
    /// Converts a <see cref="DomainAssetType"/> to the corresponding Almetia <see cref="Almetia.Core.Model.AlmetiaObjectType"/>.
    /// </summary>
    public static Almetia.Core.Model.AlmetiaObjectType ToAlmetia(DomainAssetType domainType)
    {
        // Every domain kind maps to the Almetia kind of the same name; a value outside the seven
        // listed throws rather than passing through, so a new enum member must be added here too.
        return domainType switch
        {
            DomainAssetType.StaticAsset => Almetia.Core.Model.AlmetiaObjectType.StaticAsset,
            DomainAssetType.ThreeDModelDynamicAsset => Almetia.Core.Model.AlmetiaObjectType.ThreeDModelDynamicAsset,
            DomainAssetType.AssetInstance => Almetia.Core.Model.AlmetiaObjectType.AssetInstance,
            DomainAssetType.View => Almetia.Core.Model.AlmetiaObjectType.View,
            DomainAssetType.SheetSet => Almetia.Core.Model.AlmetiaObjectType.SheetSet,
            DomainAssetType.Sheet => Almetia.Core.Model.AlmetiaObjectType.Sheet,
            DomainAssetType.ViewAsset => Almetia.Core.Model.AlmetiaObjectType.ViewAsset,
            _ => throw new ArgumentOutOfRangeException(nameof(domainType), domainType, "Unexpected domain asset type.")
        };
    }

    /// <summary>
    /// Converts a collection of <see cref="DomainAssetType"/> to Almetia <see cref="Almetia.Core.Model.AlmetiaObjectType"/> values.
    /// </summary>
    public static IEnumerable<Almetia.Core.Model.AlmetiaObjectType> ToAlmetia(IEnumerable<DomainAssetType>? domainTypes)
    {
        // A null input yields an empty sequence, never null. The mapping is lazy, so an unknown
        // kind throws only when the result is enumerated, not at this call.
        return domainTypes?.Select(ToAlmetia) ?? Enumerable.Empty<Almetia.Core.Model.AlmetiaObjectType>();
    }

    /// <summary>
    /// Converts an Almetia <see cref="Almetia.Core.Model.AlmetiaObjectType"/> to the corresponding <see cref="DomainAssetType"/>.
    /// </summary>
    public static DomainAssetType ToDomain(Almetia.Core.Model.AlmetiaObjectType almetiaType)
    {
        // Mirror of the domain-to-Almetia switch; both must list the same seven kinds so a round trip
        // returns the starting value.
        return almetiaType switch
        {
            Almetia.Core.Model.AlmetiaObjectType.StaticAsset => DomainAssetType.StaticAsset,
            Almetia.Core.Model.AlmetiaObjectType.ThreeDModelDynamicAsset => DomainAssetType.ThreeDModelDynamicAsset,
            Almetia.Core.Model.AlmetiaObjectType.AssetInstance => DomainAssetType.AssetInstance,
            Almetia.Core.Model.AlmetiaObjectType.View => DomainAssetType.View,
            Almetia.Core.Model.AlmetiaObjectType.SheetSet => DomainAssetType.SheetSet,
            Almetia.Core.Model.AlmetiaObjectType.Sheet => DomainAssetType.Sheet,
            Almetia.Core.Model.AlmetiaObjectType.ViewAsset => DomainAssetType.ViewAsset,
            _ => throw new ArgumentOutOfRangeException(nameof(almetiaType), almetiaType, "Unexpected Almetia object type.")
        };
    }

    /// <summary>
    /// Converts a collection of Almetia <see cref="Almetia.Core.Model.AlmetiaObjectType"/> to <see cref="DomainAssetType"/> values.
    /// </summary>
    public static IEnumerable<DomainAssetType> ToDomain(IEnumerable<Almetia.Core.Model.AlmetiaObjectType>? almetiaTypes)
    {
        // Null gives an empty array; as above, an unknown Almetia kind throws only when the result is
        // enumerated.
        return almetiaTypes?.Select(ToDomain) ?? Array.Empty<DomainAssetType>();
    }
}
