/*
 * Holds the outcome of one conversion: the domain objects, their change type and ordering,
 * optional artifacts, and flags passed in by the caller. These are fixed once the constructor
 * runs, except where a derived type resets Objects.
 */
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Conversions.Results;

/// <summary>
/// Represents the result of a conversion operation, including objects or artifacts, change type, and order.
/// </summary>
public class ConversionResult : IConversionResult
{
    /// <inheritdoc />
    public List<int> OrderNumber { get; private set; }

    /// <inheritdoc />
    public DomainObjects Objects { get; protected set; }

    /// <inheritdoc />
    public DomainChangeType ChangeType { get; }

    /// <inheritdoc />
    public bool IsDesignAppObject { get; }

    /// <inheritdoc />
    public List<DomainArtifact> Artifacts { get; }

    /// <inheritdoc />
    public bool IsAssetClearConversion { get; }

    public ConversionResult(
        List<int> orderNumber,
        DomainObjects objects,
        bool isDesignAppObject,
        DomainChangeType changeType,
        List<DomainArtifact>? artifacts = null,
        bool isAssetClearConversion = false)
    {
        // The objects collection is checked before any property is set; artifacts stay null when
        // the caller passes none.
        objects.ThrowIfNull(nameof(objects));
        OrderNumber = orderNumber;
        Objects = objects;
        IsDesignAppObject = isDesignAppObject;
        Artifacts = artifacts;
        IsAssetClearConversion = isAssetClearConversion;
        ChangeType = changeType;
    }
}
