/*
 * Holds a pending conversion for a named asset with a Guid, its external and source properties,
 * and an optional thumbnail that can be attached after construction. Every instance is flagged as
 * not a design-app object and with CannotContinue set.
 */
using System.Buffers;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Models.Domain;
using DomainMimeType = Zalsavex.Plugin.Core.Models.Domain.DomainMimeType;

namespace Zalsavex.Plugin.Revit.Conversions.Pending;

internal class RevitAssetConversion : PendingConversionBase
{
    public string Name { get; }

    public Guid AssetId { get; }

    /// <summary>
    /// Nullable and settable, so the thumbnail bytes can be added later; null means no thumbnail.
    /// </summary>
    public ReadOnlySequence<byte>? ThumbnailBytes { get; set; }

    public override bool IsDesignAppObject => false;

    public DomainExternalProperties ExternalProperties { get; }

    public DomainSourceProperties SourceProperties { get; }

    public RevitAssetConversion(
        string name,
        Guid assetId,
        string internalId,
        string internalTypeName,
        DomainChangeType changeType,
        DomainExternalProperties externalProperties,
        DomainSourceProperties sourceProperties) : base(internalId, internalTypeName, changeType)
    {
        // The name and both property sets must be non-null; the asset Guid is stored as given,
        // Guid.Empty included.
        name.ThrowIfNull();
        externalProperties.ThrowIfNull();
        sourceProperties.ThrowIfNull();

        Name = name;
        AssetId = assetId;
        // Set to true for every asset conversion built here, whatever the change type.
        CannotContinue = true;
        ExternalProperties = externalProperties;
        SourceProperties = sourceProperties;
    }
}
