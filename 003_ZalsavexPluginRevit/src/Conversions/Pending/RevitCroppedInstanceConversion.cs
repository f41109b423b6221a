/*
 * Describes a pending conversion of an instance element cut by a section box. It keeps the
 * instance and referenced element ids, the box, an asset lookup keyed by document, lookup kind and
 * numeric id, and the conversion options. Its internal id is the instance id made external against
 * the options' document asset id. The element is fetched from the options' document during
 * construction and supplies the version when none is passed.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Revit.Conversions.Extensions;

namespace Zalsavex.Plugin.Revit.Conversions.Pending;

public class RevitCroppedInstanceConversion : PendingConversionBase
{
    private const string InternalTypeExternalIdPrefix = "RevitCroppedInstanceConversion";
    
    public ElementId InstanceElementId { get; }
    public ElementId ReferencedElementId { get; }
    public RevitSectionBoxInfo SectionBox { get; }
    /// <summary>
    /// Maps a (document, lookup kind, id) triple to the asset Guid it resolves to.
    /// </summary>
    public IReadOnlyDictionary<(Guid DocumentId, AssetLookupKind LookupKind, long Id), Guid> AssetIdLookup { get; }
    public Revit3DConversionOptions ConversionOptions { get; }
    public Element Element { get; }
    public Guid Version { get; }
    public override bool IsDesignAppObject => true;

    public RevitCroppedInstanceConversion
    (
        ElementId instanceElementId,
        ElementId referencedElementId,
        RevitSectionBoxInfo sectionBox,
        IReadOnlyDictionary<(Guid DocumentId, AssetLookupKind LookupKind, long Id), Guid> assetIdLookup,
        DomainChangeType changeType,
        Revit3DConversionOptions conversionOptions,
        Guid? version
    ) : base
    (
        internalId:
            instanceElementId.ToExternalId(conversionOptions.DocumentAssetId),
        internalTypeName:
            InternalTypeExternalIdPrefix,
        changeType
    )
    {
        InstanceElementId = instanceElementId.ThrowIfNull();
        ReferencedElementId = referencedElementId.ThrowIfNull();
        SectionBox = sectionBox.ThrowIfNull();
        AssetIdLookup = assetIdLookup.ThrowIfNull();
        ConversionOptions = conversionOptions.ThrowIfNull();
        // GetElement returns null for an id the document doesn't hold, and the ! operator does not
        // stop that, so Element can be null here.
        Element = conversionOptions.Document.GetElement(instanceElementId)!;
        // Version falls back in order: the given version, then the element's VersionGuid, then
        // Guid.Empty. For example, a null version with no element found gives Guid.Empty.
        Version = version ?? Element?.VersionGuid ?? Guid.Empty;
    }
}
