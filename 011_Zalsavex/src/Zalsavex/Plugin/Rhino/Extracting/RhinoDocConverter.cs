using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Almetia.Core.Model;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Rhino.Conversions;
using Zalsavex.Plugin.Rhino.Extracting.Extractors;
using Zalsavex.Plugin.Rhino.Metadata;
using Rhino;
using Rhino.Geometry;
using Rhino.Runtime;

namespace Zalsavex.Plugin.Rhino.Extracting;

/// <summary>
/// Converts Rhino document changes into pending conversion operations.
/// </summary>
internal class RhinoDocConverter
{
    /// <summary>
    /// Logger.
    /// </summary>
    private readonly ILogger<RhinoDocConverter> _logger;

    /// <summary>
    /// The extractor.
    /// </summary>
    private readonly RhinoDocExtractor _extractor;

    /// <summary>
    /// Initializes a new instance of the <see cref="RhinoDocConverter"/> class.
    /// </summary>
    /// <param name="extractor">The extractor.</param>
    /// <param name="logger">Logger instance for diagnostics.</param>
    public RhinoDocConverter(RhinoDocExtractor extractor, ILogger<RhinoDocConverter> logger)
    {
        // Both dependencies are required, and a null argument throws here.
        _extractor = extractor.ThrowIfNull();
        _logger = logger.ThrowIfNull();
    }

    /// <summary>
    /// Converts the RhinoDoc into a list of conversions.
    /// </summary>
    /// <param name="rhinoDoc">The RhinoDoc to convert.</param>
    /// <param name="currentSnapshot">The current snapshot.</param>
    /// <param name="documentAssetId">The document asset ID (ZALSAVEX Data).</param>
    /// <param name="documentId">The document ID (ALMETIA Data).</param>
    /// <param name="createDocumentAsset">A value indicating whether to create the document asset.</param>
    /// <param name="forceUpdate">A value indicating whether to force update all objects.</param>
    /// <param name="assetName">The name of the document asset.</param>
    /// <param name="conversionOptions">The conversion options.</param>
    /// <param name="cancellationToken">A cancellation token to observe.</param>
    /// <returns>The new snapshot and pending conversions.</returns>
    public (Snapshot Snapshot, IEnumerable<IPendingConversion> PCL) ToConversions(RhinoDoc rhinoDoc, Snapshot currentSnapshot, Guid documentAssetId, Guid documentId, bool createDocumentAsset, bool forceUpdate, string assetName, RhinoConversionOptions conversionOptions, CancellationToken cancellationToken)
    {
        var context = _extractor.BuildContext(conversionOptions.IsZalsavex2);
        // The full path converts only visible objects. The partial path below does not filter on
        // visibility.
        var parameters = rhinoDoc.Objects
            .Where(o => o.Visible && ExtractorContext.IsExtractableFilter(o))
            .Select(o => new ExtractorParameters(o, default));

        // Cancellation is observed during extraction as well as after it.
        var extracted = _extractor.ExtractAll(parameters.WithCancellation(cancellationToken), context).ToArray();
        var extractedAssets = context.Assets;
        cancellationToken.ThrowIfCancellationRequested();

        var isZalsavex2 = conversionOptions.IsZalsavex2;
        // The fingerprint is only produced for Zalsavex2. Otherwise ApplyChanges receives null.
        var snapshotFingerprint = isZalsavex2
            ? RhinoModelUnitSettingsMapper.ToSnapshotFingerprint(rhinoDoc)
            : null;

        var newSnapshot = SnapshotManager.ApplyChanges(currentSnapshot, extracted, extractedAssets, forceUpdate, 0U, snapshotFingerprint, isZalsavex2);

        cancellationToken.ThrowIfCancellationRequested();

        var pendingConversionsList = new RhinoDocPendingConversionsList { ConversionOptions = conversionOptions };
        // This box covers all document objects, hidden ones included.
        var additionalBoundingBox = rhinoDoc.Objects.BoundingBox;
        if (createDocumentAsset)
        {
            pendingConversionsList.Document(
                rhinoDoc,
                assetName,
                documentAssetId,
                documentId,
                DomainChangeType.Create,
                additionalBoundingBox,
                _logger);
        }

        // With no snapshot changes, the result still carries the document Create when one was
        // requested, so a new document is sent even if it is empty.
        if (!newSnapshot.IsModified)
        {
            return (newSnapshot, pendingConversionsList.Items);
        }

        // Diff Changes - diff the snapshots to get the changes.
        if (!createDocumentAsset)
        {
            // A Modify is added only when something changed and the document was not created in
            // this call. This keeps Create and Modify from both being queued for one document.
            pendingConversionsList.Document(
                rhinoDoc,
                assetName,
                documentAssetId,
                documentId,
                DomainChangeType.Modify,
                additionalBoundingBox,
                _logger);
        }

        var diffSnapshot = SnapshotManager.Compare(currentSnapshot, newSnapshot, forceUpdate);

        // ToDictionary throws if two extracted objects share an Id.
        var extractedDictionary = extracted.ToDictionary(o => o.Id);
        this.HandleDiff(currentSnapshot, documentAssetId, newSnapshot.Assets, pendingConversionsList, diffSnapshot, extractedDictionary, extractedAssets, forceUpdate, conversionOptions, cancellationToken);

        return (newSnapshot, pendingConversionsList.Items);
    }

    /// <summary>
    /// Converts a partial set of extracted objects into pending conversions.
    /// </summary>
    /// <param name="rhinoDoc">The Rhino document.</param>
    /// <param name="modifiedObjects">The Rhino objects that changed.</param>
    /// <param name="deletedIds">Rhino runtime IDs of objects that were deleted.</param>
    /// <param name="currentSnapshot">The snapshot prior to this change set.</param>
    /// <param name="documentAssetId">The document asset ID.</param>
    /// <param name="documentId">The document ID.</param>
    /// <param name="assetName">The document name.</param>
    /// <param name="conversionOptions">The conversion options.</param>
    /// <param name="cancellationToken">A cancellation token to observe.</param>
    /// <returns>The new snapshot and pending conversions for the changed items.</returns>
    public (Snapshot Snapshot, IEnumerable<IPendingConversion> PCL) ToConversionsPartial(
        RhinoDoc rhinoDoc,
        IEnumerable<CommonObject> modifiedObjects,
        IEnumerable<Guid> deletedIds,
        Snapshot currentSnapshot,
        Guid documentAssetId,
        Guid documentId,
        string? assetName,
        RhinoConversionOptions conversionOptions,
        CancellationToken cancellationToken)
    {
        var context = _extractor.BuildContext(conversionOptions.IsZalsavex2);
        var parameters = modifiedObjects
            .Where(o => ExtractorContext.IsExtractableFilter(o))
            .Select(o => new ExtractorParameters(o, default));

        // The token is not passed into extraction here, so cancellation takes effect only after
        // every modified object has been extracted.
        var extracted = _extractor.ExtractAll(parameters, context).ToArray();
        var extractedAssets = context.Assets;
        cancellationToken.ThrowIfCancellationRequested();

        var isZalsavex2 = conversionOptions.IsZalsavex2;
        var snapshotFingerprint = isZalsavex2
            ? RhinoModelUnitSettingsMapper.ToSnapshotFingerprint(rhinoDoc)
            : null;

        var newSnapshot = SnapshotManager.ApplyPartialChanges(currentSnapshot, extracted, extractedAssets, deletedIds, snapshotFingerprint, isZalsavex2);

        cancellationToken.ThrowIfCancellationRequested();

        // The partial path sends nothing at all when the snapshot is unchanged, not even a
        // document entry.
        if (!newSnapshot.IsModified)
        {
            return (newSnapshot, []);
        }

        var pendingConversionsList = new RhinoDocPendingConversionsList { ConversionOptions = conversionOptions };
        // Partial updates never force an update, so only real differences are emitted.
        var diffSnapshot = SnapshotManager.Compare(currentSnapshot, newSnapshot, false);
        var extractedDictionary = extracted.ToDictionary(o => o.Id);
        var additionalBoundingBox = rhinoDoc.Objects.BoundingBox;

        pendingConversionsList.Document(
            rhinoDoc,
            assetName,
            documentAssetId,
            documentId,
            DomainChangeType.Modify,
            additionalBoundingBox,
            _logger);

        this.HandleDiff(currentSnapshot, documentAssetId, newSnapshot.Assets, pendingConversionsList, diffSnapshot, extractedDictionary, extractedAssets, false, conversionOptions, cancellationToken);

        return (newSnapshot, pendingConversionsList.Items);
    }

    /// <summary>
    /// Writes pending conversions for changed and deleted snapshot entries.
    /// </summary>
    /// <param name="currentSnapshot">The snapshot prior to this change set.</param>
    /// <param name="documentAssetId">The document asset ID.</param>
    /// <param name="assetsSnapshot">All snapshot entries (used to look up parent/reference objects).</param>
    /// <param name="pcl">The pending conversion list to write to.</param>
    /// <param name="diffSnapshot">The diff snapshot to process.</param>
    /// <param name="extractedDictionary">Extracted objects keyed by ID.</param>
    /// <param name="extractedAssets">Extracted assets keyed by ID.</param>
    /// <param name="forceUpdate">A value indicating whether to force update all objects.</param>
    /// <param name="conversionOptions">The conversion options.</param>
    /// <param name="cancellationToken">A cancellation token to observe.</param>
    /// <param name="deleteObjectTypeName">The object type name used for deletions.</param>
    private void HandleDiff(
        Snapshot currentSnapshot,
        Guid documentAssetId,
        Dictionary<Guid, Snapshot> assetsSnapshot,
        RhinoDocPendingConversionsList pcl,
        SnapshotDiff diffSnapshot,
        Dictionary<Guid, IExtractedObject> extractedDictionary,
        Dictionary<Guid, IExtractedAsset> extractedAssets,
        bool forceUpdate,
        RhinoConversionOptions conversionOptions,
        CancellationToken cancellationToken,
        string deleteObjectTypeName = "RhinoDocObject")
    {
        foreach (var entry in diffSnapshot.Created.Concat(diffSnapshot.Modified))
        {
            var rhId = entry.Key;
            var snapshot = entry.Value;
            cancellationToken.ThrowIfCancellationRequested();
            // Blocks and pictures come back through the context's asset map rather than the
            // extracted array, so the lookup falls back to it.
            if (!extractedDictionary.TryGetValue(rhId, out var extracted))
            {
                if (!extractedAssets.TryGetValue(rhId, out var extractedAsset))
                {
                    _logger.LogError("Extracted item not found but used in the new snapshot.");
                    continue;
                }

                extracted = extractedAsset;
            }

            // Determine the change
            // The extracted object provides the stable identify but the snapshot provides
            // the change determination.
            if (extracted is ExtractedBlock block)
            {
                // Construct Block
                var blockChange = GetChangeTypeAndUpdateAlmetiaId(snapshot);
                pcl.Block(block.Id, block.Hash, snapshot.AlmetiaId, snapshot.ToExternalId(documentAssetId), block.Name, (DomainChangeType)blockChange, block.BoundingBox, documentAssetId);

                if (!currentSnapshot.Assets.TryGetValue(block.Id, out var oldBlockSnapshot))
                {
                    // A block with no earlier entry is compared against an empty snapshot, so all
                    // of its children come out as Created.
                    oldBlockSnapshot = new Snapshot();
                }

                // The block contains all its child objects, so we pass these to the objects diff
                // then convert all the object in this block

                // Separate diffs for blocks to make sure all block changes are wrapped in a block
                var blockDiffSnapshot = SnapshotManager.Compare(oldBlockSnapshot, snapshot, forceUpdate);

                // Create Dictionary of block objects
                var blockExtractedDictionary = block.Objects.ToDictionary(o => o.Id);

                // Recursing with the block's old snapshot as the baseline means its child
                // deletions are looked up inside the block, and it tags them "RhinoBlockObject"
                // rather than "RhinoDocObject".
                this.HandleDiff(oldBlockSnapshot, documentAssetId, assetsSnapshot, pcl, blockDiffSnapshot, blockExtractedDictionary, extractedAssets, forceUpdate, conversionOptions, cancellationToken, "RhinoBlockObject");
            }
            else if (extracted is ExtractedPicture picture)
            {
                // Construct Picture
                var pictureChange = GetChangeTypeAndUpdateAlmetiaId(snapshot);
                pcl.Picture(picture.Id, picture.Hash, snapshot.AlmetiaId, snapshot.ToExternalId(documentAssetId), picture.Path, (DomainChangeType)pictureChange, picture.BoundingBox);
            }
            else if (extracted is ExtractedBlockInstance instance)
            {
                // Construct Block Instance
                var refParentIds = this.GetAndUpdateRefParentIds(assetsSnapshot, documentAssetId, instance, instance, snapshot);
                var (refId, parentId, change) = refParentIds;
                // Instances whose referenced asset or parent cannot be resolved are dropped from
                // this run and get no AlmetiaId.
                if (refId == Guid.Empty || parentId == Guid.Empty)
                {
                    continue;
                }

                pcl.BlockInstance(instance.Id, snapshot.AlmetiaId, instance.Hash, snapshot.ToExternalId(documentAssetId), instance.Name, refId, instance.Transform, parentId, (DomainChangeType)change, true, instance.DefinitionBoundingBox);
            }
            else if (extracted is ExtractedPictureInstance pictureInstance)
            {
                var refParentIds = this.GetAndUpdateRefParentIds(assetsSnapshot, documentAssetId, pictureInstance, pictureInstance, snapshot);
                var (refId, parentId, change) = refParentIds;
                if (refId == Guid.Empty || parentId == Guid.Empty)
                {
                    continue;
                }

                pcl.PictureInstance(pictureInstance.Id, snapshot.AlmetiaId, pictureInstance.Hash, snapshot.ToExternalId(documentAssetId), pictureInstance.Name, refId, pictureInstance.ImagePath, pictureInstance.Geometry, parentId, (DomainChangeType)change, true);
            }
            else if (extracted is ExtractedObject obj)
            {
                // Construct Object
                var refParentIds = this.GetAndUpdateParentId(assetsSnapshot, documentAssetId, obj, snapshot);
                var (parentId, change) = refParentIds;
                if (parentId == Guid.Empty)
                {
                    continue;
                }

                pcl.Object(obj.Id, snapshot.AlmetiaId, extracted.Hash, snapshot.ToExternalId(documentAssetId), obj.Geometry, parentId, obj.Appearance.BaseColor, obj.Appearance.Opacity, (DomainChangeType)change, obj.Name);
            }
            else
            {
                // Extracted types without a branch are logged and produce no conversion.
                _logger.LogError("Unknown extracted data {Type}.", extracted.GetType().Name);
            }
        }

        foreach (var entry in diffSnapshot.Deleted)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var rhId = entry.Key;
            var snapshot = entry.Value;
            // Every entry that went through GetAndUpdateParentId has a parent set, so an empty
            // parent here means the entry cannot be addressed for deletion and is skipped.
            if (snapshot == null || snapshot.AlmetiaParentId == Guid.Empty)
            {
                // This is unexpected.
                _logger.LogError("Corrupted snapshot for object.");
                continue;
            }

            // The owning model is passed only for Zalsavex2 conversions, and is null otherwise.
            pcl.DeleteObjectByZalsavexId(snapshot.AlmetiaId, snapshot.AlmetiaParentId, rhId, deleteObjectTypeName, conversionOptions.IsZalsavex2 ? conversionOptions.OwningModel : null);
        }
    }

    /// <summary>
    /// Finds the Change Type (modify | create) for this ID (based on the snapshot's AlmetiaId)
    /// Updates the AlmetiaId if necessary.
    /// </summary>
    /// <param name="objectSnapshot">The snapshot entry for the object.</param>
    /// <returns>The Change Type.</returns>
    private static ChangeType GetChangeTypeAndUpdateAlmetiaId(Snapshot objectSnapshot)
    {
        var change = ChangeType.Modify;
        if (objectSnapshot.AlmetiaId == Guid.Empty)
        {
            change = ChangeType.Create;
            // This writes into the snapshot entry that the diff holds, so the new AlmetiaId stays
            // with that entry and the same item is reported as Modify when it is next changed.
            objectSnapshot.AlmetiaId = Guid.NewGuid();
        }

        return change;
    }

    /// <summary>
    /// Finds the Reference Snapshot AlmetiaID for this object. Also identifies the parent,
    /// change type and updates the object snapshot.
    /// </summary>
    /// <param name="assetsSnapshot">Dictionary of all snapshots assets.</param>
    /// <param name="defaultId">The default ID.</param>
    /// <param name="extracted">The extracted object.</param>
    /// <param name="reference">The reference object.</param>
    /// <param name="objectSnapshot">The object snapshot.</param>
    /// <returns>The reference and parent IDs and change type.</returns>
    private (Guid RefId, Guid ParentId, ChangeType Change) GetAndUpdateRefParentIds(Dictionary<Guid, Snapshot> assetsSnapshot, Guid defaultId, IExtractedHasParent extracted, IExtractedReferenceObject reference, Snapshot objectSnapshot)
    {
        // The referenced asset must already be in the snapshot. Its AlmetiaId is returned as it is,
        // without checking whether it is empty.
        if (!assetsSnapshot.TryGetValue(reference.ReferenceId, out var refSnapshot))
        {
            _logger.LogError("Referenced snapshot not found.");
            return (Guid.Empty, Guid.Empty, default);
        }

        var (parentId, change) = this.GetAndUpdateParentId(assetsSnapshot, defaultId, extracted, objectSnapshot);
        return (refSnapshot.AlmetiaId, parentId, change);
    }

    /// <summary>
    /// Finds the Change Type (modify | create) for this object. Also identifies the parent and
    /// updates the object snapshot.
    /// </summary>
    /// <param name="assetsSnapshot">Dictionary of all snapshots assets.</param>
    /// <param name="defaultId">The default ID.</param>
    /// <param name="extracted">The extracted object.</param>
    /// <param name="objectSnapshot">The object snapshot.</param>
    /// <returns>The parent ID and change type.</returns>
    private (Guid ParentId, ChangeType Change) GetAndUpdateParentId(Dictionary<Guid, Snapshot> assetsSnapshot, Guid defaultId, IExtractedHasParent extracted, Snapshot objectSnapshot)
    {
        // Items without an extracted parent are attached to the document asset. For example, an
        // object with ParentId == Guid.Empty gets documentAssetId as its parent.
        var parentId = defaultId;
        var extractedParentId = extracted.ParentId;
        if (extractedParentId != Guid.Empty)
        {
            // Find the Ref and Parent ids
            if (!assetsSnapshot.TryGetValue(extractedParentId, out var parentSnapshot) || parentSnapshot.AlmetiaId == Guid.Empty)
            {
                _logger.LogError("Parent object ID set but parent snapshot not found.");
                return (Guid.Empty, default);
            }

            parentId = parentSnapshot.AlmetiaId;
        }

        // The parent is recorded only once. Later calls keep the first AlmetiaParentId even if the
        // resolved parent differs, and deletions depend on this stored value.
        if (objectSnapshot.AlmetiaParentId == Guid.Empty)
        {
            objectSnapshot.AlmetiaParentId = parentId;
        }

        var change = GetChangeTypeAndUpdateAlmetiaId(objectSnapshot);
        return (parentId, change);
    }
}
