/*
 * Builds one flat list of domain objects from entities streamed model by model. Callers repeat
 * BeginModel, any number of AddEntity calls and CompleteModel for each model, then call Build
 * once; calls out of that order throw. The entity carrying the sentinel id becomes the model's
 * document asset; if none arrives, the shallow asset passed to BeginModel takes its place.
 * Title-block and drawing-content entities are not emitted. Their ids are kept per sheet and
 * copied onto the matching DomainSheet in Build, which also fills each 3D asset's
 * ContainedReferenceIds from its children's parent ids.
 */
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.Tag.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

/// <summary>
/// Converts a stream of reference entities into a flat scene. Each model asset keeps the list of
/// its contained objects, and objects retain only a MemberOf backlink.
/// </summary>
internal sealed class FlatSceneBuilder
{
    /// <summary>
    /// Holds the objects of all models, in arrival order. Build returns this same list.
    /// </summary>
    private readonly List<DomainObject> objects = [];
    /// <summary>
    /// Keyed by sheet id and kept across models, because a sheet and its marker entities may arrive
    /// in either order.
    /// </summary>
    private readonly Dictionary<Guid, PendingSheetParts> sheetParts = [];
    /// <summary>
    /// Non-null only between BeginModel and CompleteModel.
    /// </summary>
    private ModelState? currentModel;

    public void BeginModel(DomainThreeDModelDynamicAsset shallowAsset, Guid? parentId, int changesetVersion)
    {
        ValidationExtensions.ThrowIfNull(shallowAsset, nameof(shallowAsset));
        if (currentModel != null)
            throw new InvalidOperationException("Complete the current model before you begin a new model.");

        currentModel = new ModelState(shallowAsset, parentId, changesetVersion);
    }

    public void AddEntity(Entity entity)
    {
        // This runs before the null check, so even a null entity throws when no model is open.
        var currentModel = GetCurrentModel();
        if (entity == null)
            return;

        var parsed = ComponentsParser.Parse(entity);

        var modelAssetId = currentModel.ShallowAsset.ObjectId;
        // Title blocks are tested before drawing content, so an entity that matches both is stored
        // only as a title block.
        if (IsTitleBlockInstance(parsed))
        {
            StorePendingTitleBlockId(entity, parsed, modelAssetId);
            return;
        }

        // DC/image marker, not an object — pass the ids along, then drop the marker
        if (parsed.HasDrawingContent)
        {
            StorePendingDrawingContentIds(entity, parsed, modelAssetId);
            return;
        }

        // Rooms and openings are instances too, but they never count as links to other models.
        var isModelInstance = parsed.Instance != null
            && !EntityToDomainConverter.IsSpace(parsed.Instance)
            && !EntityToDomainConverter.IsOpening(parsed);

        if (isModelInstance
            && parsed.Instance!.Model?.ModelId != null
            && !parsed.Instance.Model.ModelId.IsEmpty)
        {
            var referencedModelId = GuidSerializationHelper.FromBigEndianBytes(parsed.Instance.Model.ModelId);
            // Each referenced model is listed once, in first-seen order.
            if (!currentModel.LinkedModelIds.Contains(referencedModelId))
                currentModel.LinkedModelIds.Add(referencedModelId);
        }

        // The sentinel entity id marks the model's own Entity payload — the per-model document asset.
        if (IsSentinelEntityId(entity))
        {
            // A second sentinel entity in the same model is rejected.
            if (currentModel.DocumentAssetReference.HasValue)
                throw new InvalidOperationException("The model can have only one top level document definition.");

            var docAsset = EntityToDomainConverter.ToDomainDocument(entity, parsed, modelAssetId, currentModel.ParentId);
            docAsset.ChangesetVersion = currentModel.ChangesetVersion;
            objects.Add(docAsset);
            // DocumentAssetReference is one shared object per model, so objects added before this
            // point also see the document asset once Target is set.
            currentModel.DocumentAssetReference.Target = docAsset;
            return;
        }

        var domain = EntityToDomainConverter.ToDomain(entity, parsed, modelAssetId);
        domain.ParentModel = currentModel.DocumentAssetReference;

        // Only the sentinel entity or the shallow asset may act as a model's document, so a second
        // IsModel asset is refused.
        if (domain is DomainThreeDModelDynamicAsset asset && asset.IsModel)
            throw new InvalidOperationException("Model entity that produces asset with IsModel = true.");

        objects.Add(domain);
    }

    public CompletedModel CompleteModel()
    {
        var currentModel = GetCurrentModel();
        // Clearing the open model first lets the next BeginModel succeed.
        this.currentModel = null;

        var documentAssetReference = currentModel.DocumentAssetReference;
        var shallowAsset = currentModel.ShallowAsset;
        // No sentinel entity arrived, so the shallow asset becomes the document and is emitted
        // here, after all of its objects.
        if (!documentAssetReference.HasValue)
        {
            documentAssetReference.Target = shallowAsset;
            objects.Add(shallowAsset);
        }

        documentAssetReference.Target.ChangesetVersion = currentModel.ChangesetVersion;
        // The completed document always leaves with non-null ExternalProperties and
        // CommonTopLevelAsset.
        documentAssetReference.Target.ExternalProperties ??= new DomainExternalProperties();
        documentAssetReference.Target.ExternalProperties.CommonTopLevelAsset ??= new DomainCommonTopLevelAsset();

        return new CompletedModel(documentAssetReference.Target, currentModel.LinkedModelIds);
    }

    public IReadOnlyList<DomainObject> Build()
    {
        if (currentModel != null)
            throw new InvalidOperationException("Complete the current model before you build the scene.");

        var referencedIds = new Dictionary<Guid, List<Guid>>();

        // The pass needs one loop only. GetReferencedIds returns the same list per id, so an asset
        // receives its children whether they come before or after it in the list.
        foreach (var obj in objects)
        {
            if (obj is DomainThreeDModelDynamicAsset model)
            {
                model.ContainedReferenceIds = GetReferencedIds(referencedIds, model.ObjectId);
                continue;
            }

            // The marker ids stored by AddEntity are copied onto the sheet with the same object
            // id.
            if (obj is DomainSheet sheet && sheetParts.TryGetValue(sheet.ObjectId, out var pending))
            {
                sheet.DrawingContentId = pending.DrawingContentId;
                sheet.ImageId = pending.ImageId;
                sheet.TitleBlockId = pending.TitleBlockId;
            }

            // Every other object is registered with its parent
            if (obj.ParentObjectId.HasValue && obj.ParentObjectId != Guid.Empty)
                GetReferencedIds(referencedIds, obj.ParentObjectId.Value).Add(obj.ObjectId);
        }

        return objects;
    }

    private ModelState GetCurrentModel()
    {
        return currentModel ?? throw new InvalidOperationException("Begin a model before you add entities or complete it.");
    }

    private void StorePendingDrawingContentIds(Entity entity, ParsedComponents parsed, Guid modelAssetId)
    {
        // A marker without its own id, a presented asset or a MemberOf is dropped silently.
        if (entity.EntityId == null || entity.EntityId.IsEmpty
            || parsed.PresentedAssetId == Guid.Empty || parsed.MemberOfId == Guid.Empty)
            return;

        var drawingId = GuidSerializationHelper.FromBigEndianBytes(entity.EntityId);
        if (drawingId == Guid.Empty || drawingId == PersistenceModelIdHelper.SentinelEntityId)
            return;

        // MemberOf is either an explicit id or the sentinel (the model asset)
        var sheetId = parsed.MemberOfId == PersistenceModelIdHelper.SentinelEntityId
            ? modelAssetId
            : parsed.MemberOfId;
        if (sheetId == Guid.Empty)
            return;

        // First DC/image wins
        sheetParts.TryGetValue(sheetId, out var existing);
        if (existing.DrawingContentId == Guid.Empty)
            sheetParts[sheetId] = new PendingSheetParts(drawingId, parsed.PresentedAssetId, existing.TitleBlockId);
    }

    private void StorePendingTitleBlockId(Entity entity, ParsedComponents parsed, Guid modelAssetId)
    {
        if (entity.EntityId == null || entity.EntityId.IsEmpty || parsed.MemberOfId == Guid.Empty)
            return;

        var titleBlockId = GuidSerializationHelper.FromBigEndianBytes(entity.EntityId);
        if (titleBlockId == Guid.Empty)
            return;

        // As for drawing content, a sentinel MemberOf is mapped to the model asset id.
        var sheetId = parsed.MemberOfId == PersistenceModelIdHelper.SentinelEntityId
            ? modelAssetId
            : parsed.MemberOfId;
        sheetParts.TryGetValue(sheetId, out var existing);
        // Only the first title block per sheet is kept, and any drawing-content and image ids
        // already stored stay in place.
        if (existing.TitleBlockId == Guid.Empty)
            sheetParts[sheetId] = new PendingSheetParts(
                existing.DrawingContentId,
                existing.ImageId,
                titleBlockId);
    }

    private static bool IsSentinelEntityId(Entity entity)
    {
        if (entity.EntityId == null || entity.EntityId.IsEmpty)
            return false;

        var guid = GuidSerializationHelper.FromBigEndianBytes(entity.EntityId);
        return guid == PersistenceModelIdHelper.SentinelEntityId;
    }

    private static bool IsTitleBlockInstance(ParsedComponents parsed)
    {
        return parsed.Tag?.Category == TagCategory.TitleBlock;
    }

    /// <summary>
    /// Creates the list on first use, so every later call for the same id returns one shared list.
    /// </summary>
    private static List<Guid> GetReferencedIds(Dictionary<Guid, List<Guid>> referencedIds, Guid modelId)
    {
        if (!referencedIds.TryGetValue(modelId, out var ids))
        {
            ids = [];
            referencedIds.Add(modelId, ids);
        }

        return ids;
    }

    /// <summary>
    /// The result of CompleteModel: the model's document asset and the other models it references.
    /// </summary>
    internal sealed class CompletedModel
    {
        public DomainThreeDModelDynamicAsset Asset { get; }

        public IReadOnlyList<Guid> LinkedModelIds { get; }

        public CompletedModel(DomainThreeDModelDynamicAsset asset, IReadOnlyList<Guid> linkedModelIds)
        {
            Asset = ValidationExtensions.ThrowIfNull(asset, nameof(asset));
            LinkedModelIds = ValidationExtensions.ThrowIfNull(linkedModelIds, nameof(linkedModelIds));
        }
    }

    /// <summary>
    /// The state of the one open model: what BeginModel supplied, plus what AddEntity gathers.
    /// </summary>
    private sealed class ModelState
    {
        public DomainThreeDModelDynamicAsset ShallowAsset { get; }

        public Guid? ParentId { get; }

        public int ChangesetVersion { get; }

        public DomainDocumentAssetReference DocumentAssetReference { get; } = new();

        public List<Guid> LinkedModelIds { get; } = [];

        public ModelState(DomainThreeDModelDynamicAsset shallowAsset, Guid? parentId, int changesetVersion)
        {
            ShallowAsset = shallowAsset;
            ParentId = parentId;
            ChangesetVersion = changesetVersion;
        }
    }

    /// <summary>
    /// A default value, with all three ids Guid.Empty, means nothing has been seen yet for that
    /// sheet.
    /// </summary>
    private readonly struct PendingSheetParts
    {
        public Guid DrawingContentId { get; }
        public Guid ImageId { get; }
        public Guid TitleBlockId { get; }

        public PendingSheetParts(Guid drawingContentId, Guid imageId, Guid titleBlockId)
        {
            DrawingContentId = drawingContentId;
            ImageId = imageId;
            TitleBlockId = titleBlockId;
        }
    }
}
