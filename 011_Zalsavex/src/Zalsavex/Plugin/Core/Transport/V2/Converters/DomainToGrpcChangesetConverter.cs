/*
 * Flattens a changeset into entity messages by sending each non-null changed object through a type
 * switch. Sheets, and deletions of sheets, expand into several entities through the sheet
 * converter. Every other object maps to at most one entity through the converter for its type, and
 * deletions of other objects become a bare entity with the Deleted marker. Spaces and hosted
 * openings are converted only when a Standard Library model is passed. Stateless converters are
 * shared through NativeConverter<T>, while the space converter is built per call around the given
 * library.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Domain.Data.Spatial;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Transport.V2.HostedOpening;
using Zalsavex.Plugin.Core.Transport.V2.NativeGeometry;
using Zalsavex.Plugin.Core.Utilities;
using ProtobufByteString = Google.Protobuf.ByteString;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

public static class DomainToGrpcChangesetConverter
{
    /// <summary>
    /// This overload takes instanceProperties before modelAssets, which is the reverse of the
    /// per-object overload, so the call below swaps the argument order.
    /// </summary>
    public static List<Entity> ToEntities(
        DomainChangeset changeset,
        Guid modelAssetId,
        bool instanceProperties = false,
        IReadOnlyList<DomainThreeDModelDynamicAsset>? modelAssets = null,
        StandardLibraryModel? library = null)
    {
        var entities = new List<Entity>();
        // A null changeset or a null Changes list gives an empty list, never null.
        if (changeset?.Changes is null)
        {
            return entities;
        }

        foreach (var change in changeset.Changes)
        {
            // Null changes and changes without an Object are skipped silently.
            if (change?.Object is not null)
            {
                entities.AddRange(ToEntities(change.Object, modelAssetId, modelAssets, instanceProperties, library));
            }
        }

        return entities;
    }

    /// <summary>
    /// Converts a native object, expanding sheets into their full child hierarchy.
    /// </summary>
    public static IReadOnlyList<Entity> ToEntities(
        DomainObject domainObject,
        Guid modelAssetId,
        IEnumerable<DomainThreeDModelDynamicAsset>? modelAssets,
        bool instanceProperties,
        StandardLibraryModel? library = null)
    {
        // The deleted-sheet arm must stay ahead of the default arm so deleted sheets expand into
        // their hierarchy; other deletions reach the deleted arm in ToEntity.
        return domainObject switch
        {
            DomainSheet sheet => DomainSheetToEntityConverter.ToEntities(sheet, modelAssetId, library),
            DomainDeletedChangeObject { DeletedObject: DomainSheet sheet } =>
                DomainSheetToEntityConverter.ToDeletedEntities(sheet),
            _ => ToEntity(domainObject, modelAssetId, modelAssets, instanceProperties, library) is { } entity
                ? new[] { entity }
                : Array.Empty<Entity>(),
        };
    }

    public static Entity? ToEntity(
        DomainObject domainObject,
        Guid modelAssetId,
        IEnumerable<DomainThreeDModelDynamicAsset>? modelAssets,
        bool instanceProperties,
        StandardLibraryModel? library = null)
    {
        // Arms are tested top to bottom and the first match wins. Without a library, the space and
        // opening arms do not match and those objects fall through to the later arms.
        return domainObject switch
        {
            DomainThreeDModelDynamicAsset asset => ThreeDModelDynamicAssetToEntityConverter.ToEntity(asset, modelAssetId),
            DomainStaticAsset staticAsset => DomainStaticAssetToEntityConverter.ToEntity(staticAsset, modelAssetId),
            DomainAssetInstance assetInstance => AssetInstanceToEntityConverter.ToEntity(
                assetInstance, modelAssetId, modelAssets, instanceProperties),
            DomainMesh mesh => AlmetiaMeshToEntityConverter.ToEntity(mesh, modelAssetId),
            DomainParametricWallAsset parametricWallAsset =>
                NativeConverter<ParametricWallAssetToEntityConverter>.Default.Convert(parametricWallAsset, modelAssetId),
            DomainParametricWall parametricWall =>
                NativeConverter<ParametricWallToEntityConverter>.Default.Convert(parametricWall, modelAssetId, instanceProperties),
            DomainLevel level => DomainLevelToEntityConverter.ToEntity(level, modelAssetId),
            DomainBoundarySlabAsset boundarySlabAsset =>
                NativeConverter<BoundarySlabAssetToEntityConverter>.Default.Convert(boundarySlabAsset, modelAssetId),
            DomainBoundarySlab boundarySlab =>
                NativeConverter<BoundarySlabToEntityConverter>.Default.Convert(boundarySlab, modelAssetId, instanceProperties),
            DomainSpace space when library is { } configuredLibrary =>
                new DomainSpaceToEntityConverter(configuredLibrary).Convert(
                    space, modelAssetId, false),
            DomainHostedOpening hostedOpening when library is { } configuredLibrary =>
                HostedOpeningToEntityConverter.ToEntity(hostedOpening, modelAssetId, configuredLibrary),
            DomainCurve curve => DomainCurveToEntityConverter.ToEntity(curve, modelAssetId),
            DomainCurves curves => DomainCurvesToEntityConverter.ToEntity(curves),
            DomainDeletedChangeObject { ObjectId: var deletedId }
                => new Entity { EntityId = ProtobufByteString.CopyFrom(deletedId.ToBigEndianBytes()), Deleted = new Empty() },
            _ => null,
        };
    }

    /// <summary>
    /// One instance per converter type is created on first use and shared by every call, so a
    /// converter used through Default must not keep per-call state.
    /// </summary>
    private static class NativeConverter<T>
        where T : new()
    {
        public static readonly T Default = new();
    }
}
