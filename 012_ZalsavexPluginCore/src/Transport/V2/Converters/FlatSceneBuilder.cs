/*
 * Converts one model at a time from entities into domain objects, collecting them in a single flat
 * list, and then links the list by id when it is built. Callers must call BeginModel, then
 * AddEntity for each entity, then CompleteModel, and may repeat this for further models before
 * calling Build once. Each of these steps throws InvalidOperationException if that order is
 * broken. Title-block and drawing-content entities do not become objects: their ids wait in
 * sheetParts, keyed by sheet id, until Build copies them onto the matching DomainSheet. The entity
 * with the sentinel id becomes the model's document, and the shallow asset takes that role if no
 * such entity arrives.
 */
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.Tag.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Serialization;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

/// <summary>Builds a two-level gRPC scene from entity-indexed domain objects.</summary>
internal sealed class FlatSceneBuilder
{
  /// <summary>
  /// Per-model state that lives from BeginModel until CompleteModel clears it.
  /// </summary>
  private sealed class ModelState
  {
    public DomainThreeDModelDynamicAsset ShallowAsset { get; }
    public Guid? ParentId { get; }
    public int ChangesetVersion { get; }
    /// <summary>
    /// A single reference shared as ParentModel by every object converted for this model, so
    /// objects added before the document is known still see its Target once it is set by the
    /// sentinel entity or by CompleteModel.
    /// </summary>
    public DomainDocumentAssetReference DocumentAssetReference { get; } = new();
    /// <summary>
    /// Distinct linked model ids, kept in the order they were first seen.
    /// </summary>
    public List<Guid> LinkedModelIds { get; } = new();

    public ModelState(DomainThreeDModelDynamicAsset shallowAsset, Guid? parentId, int changesetVersion)
    {
      ShallowAsset = shallowAsset;
      ParentId = parentId;
      ChangesetVersion = changesetVersion;
    }
  }

  /// <summary>A completed model together with the model versions it links across.</summary>
  internal sealed class CompletedModel
  {
    public DomainThreeDModelDynamicAsset Asset { get; }
    public IReadOnlyList<Guid> LinkedModelIds { get; }

    public CompletedModel(DomainThreeDModelDynamicAsset asset, IReadOnlyList<Guid> linkedModelIds)
    {
      Asset = asset.ThrowIfNull(nameof(asset));
      LinkedModelIds = linkedModelIds.ThrowIfNull(nameof(linkedModelIds));
    }
  }

  /// <summary>
  /// A default value has Guid.Empty in every field, and the store methods treat an empty field as
  /// not yet set.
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

  /// <summary>
  /// Not cleared between models, so Build returns the objects of every model completed so far.
  /// </summary>
  private readonly List<DomainObject> objects = new();
  /// <summary>
  /// Keyed by sheet id and, like objects, kept across models.
  /// </summary>
  private readonly Dictionary<Guid, PendingSheetParts> sheetParts = new();
  private ModelState? currentModel;

  public void BeginModel(
    DomainThreeDModelDynamicAsset shallowAsset,
    Guid? parentId,
    int changesetVersion)
  {
    shallowAsset.ThrowIfNull(nameof(shallowAsset));

    // A second BeginModel without a CompleteModel in between throws rather than dropping the open
    // model.
    if (currentModel != null)
    {
      throw new InvalidOperationException("Complete the current model before you begin a new model.");
    }

    currentModel = new ModelState(shallowAsset, parentId, changesetVersion);
  }

  public void AddEntity(Entity entity)
  {
    // Runs before the null check, so a null entity still throws when no model has begun.
    var modelState = GetCurrentModel();
    if (entity == null)
    {
      return;
    }

    var parsed = ComponentsParser.Parse(entity);
    var modelAssetId = modelState.ShallowAsset.ObjectId;

    // Title blocks are tested first, so an entity that is a title block and also has drawing
    // content is stored only as a title block.
    if (IsTitleBlockInstance(parsed))
    {
      StorePendingTitleBlockId(entity, parsed, modelAssetId);
      return;
    }

    if (parsed.HasDrawingContent)
    {
      StorePendingDrawingContentIds(entity, parsed, modelAssetId);
      return;
    }

    // Links are collected without returning, so these instances are still converted to domain
    // objects below.
    if (parsed.Instance != null
      && !EntityToDomainConverter.IsSpace(parsed.Instance)
      && !EntityToDomainConverter.IsOpening(parsed))
    {
      var modelReference = parsed.Instance.Model;
      if (modelReference?.ModelId != null && !modelReference.ModelId.IsEmpty)
      {
        var linkedModelId = GuidSerializationHelper.FromBigEndianBytes(modelReference.ModelId);
        if (!modelState.LinkedModelIds.Contains(linkedModelId))
        {
          modelState.LinkedModelIds.Add(linkedModelId);
        }
      }
    }

    // The sentinel entity id marks the model's top-level document, and a second one throws.
    if (IsSentinelEntityId(entity))
    {
      if (modelState.DocumentAssetReference.HasValue)
      {
        throw new InvalidOperationException("The model can have only one top level document definition.");
      }

      var document = EntityToDomainConverter.ToDomainDocument(
        entity,
        parsed,
        modelAssetId,
        modelState.ParentId);
      document.ChangesetVersion = modelState.ChangesetVersion;
      objects.Add(document);
      modelState.DocumentAssetReference.Target = document;
      return;
    }

    var domainObject = EntityToDomainConverter.ToDomain(entity, parsed, modelAssetId);
    // Stores the shared reference rather than the current document, so a document that arrives
    // later is still seen through it.
    domainObject.ParentModel = modelState.DocumentAssetReference;
    // The check runs after conversion but before the object is added, so a model-level asset never
    // enters the list.
    if (domainObject is DomainThreeDModelDynamicAsset threeDModelAsset && threeDModelAsset.IsModel)
    {
      throw new InvalidOperationException("Model entity that produces asset with IsModel = true.");
    }

    objects.Add(domainObject);
  }

  public CompletedModel CompleteModel()
  {
    var modelState = GetCurrentModel();
    // Cleared before the rest of the work so that the next BeginModel is allowed.
    currentModel = null;

    var documentReference = modelState.DocumentAssetReference;
    var shallowAsset = modelState.ShallowAsset;
    // With no sentinel entity, the shallow asset is added to the list and stands in as the
    // document.
    if (!documentReference.HasValue)
    {
      documentReference.Target = shallowAsset;
      objects.Add(shallowAsset);
    }

    // The version is stamped on whichever object ended up as the document.
    documentReference.Target.ChangesetVersion = modelState.ChangesetVersion;
    var document = documentReference.Target;
    if (document.ExternalProperties == null)
    {
      document.ExternalProperties = new DomainExternalProperties();
    }

    if (documentReference.Target.ExternalProperties.CommonTopLevelAsset == null)
    {
      documentReference.Target.ExternalProperties.CommonTopLevelAsset = new DomainCommonTopLevelAsset();
    }

    return new CompletedModel(documentReference.Target, modelState.LinkedModelIds);
  }

  public IReadOnlyList<DomainObject> Build()
  {
    if (currentModel != null)
    {
      throw new InvalidOperationException("Complete the current model before you build the scene.");
    }

    // Maps a parent id to its child ids; a 3D model asset is given the same List instance, so
    // children listed after it in objects still end up in its ContainedReferenceIds. For example,
    // with [asset A, wall W whose parent is A], A receives an empty list and W's id is then added
    // to it, giving [W].
    var referencedIds = new Dictionary<Guid, List<Guid>>();
    foreach (var domainObject in objects)
    {
      if (domainObject is DomainThreeDModelDynamicAsset threeDModelDynamicAsset)
      {
        threeDModelDynamicAsset.ContainedReferenceIds
          = GetReferencedIds(referencedIds, threeDModelDynamicAsset.ObjectId);
      }
      else
      {
        // Sheet parts are applied only to sheets whose id was recorded by the store methods.
        if (domainObject is DomainSheet sheet
          && sheetParts.TryGetValue(sheet.ObjectId, out var pendingParts))
        {
          sheet.DrawingContentId = pendingParts.DrawingContentId;
          sheet.ImageId = pendingParts.ImageId;
          sheet.TitleBlockId = pendingParts.TitleBlockId;
        }

        var parentId = domainObject.ParentObjectId;
        // Objects with a null or empty parent are left out of every reference list.
        if (parentId.HasValue && parentId.Value != Guid.Empty)
        {
          GetReferencedIds(referencedIds, parentId.Value).Add(domainObject.ObjectId);
        }
      }
    }

    return objects;
  }

  private ModelState GetCurrentModel()
  {
    return currentModel
      ?? throw new InvalidOperationException("Begin a model before you add entities or complete it.");
  }

  private void StorePendingDrawingContentIds(
    Entity entity,
    ParsedComponents parsed,
    Guid modelAssetId)
  {
    if (entity.EntityId == null || entity.EntityId.IsEmpty)
    {
      return;
    }

    // A drawing needs both the presented asset, which becomes the image id, and the sheet it
    // belongs to.
    if (parsed.PresentedAssetId == Guid.Empty || parsed.MemberOfId == Guid.Empty)
    {
      return;
    }

    var drawingContentId = GuidSerializationHelper.FromBigEndianBytes(entity.EntityId);
    // The sentinel id marks the document, so it is never taken as drawing content.
    if (drawingContentId == Guid.Empty
      || drawingContentId == PersistenceModelIdHelper.SentinelEntityId)
    {
      return;
    }

    // A sentinel member-of id stands for the model's own asset.
    var sheetId = parsed.MemberOfId == PersistenceModelIdHelper.SentinelEntityId
      ? modelAssetId
      : parsed.MemberOfId;
    if (sheetId == Guid.Empty)
    {
      return;
    }

    // A miss leaves existing at its default, with every id empty.
    sheetParts.TryGetValue(sheetId, out var existing);
    if (existing.DrawingContentId == Guid.Empty)
    {
      sheetParts[sheetId] = new PendingSheetParts(
        drawingContentId,
        parsed.PresentedAssetId,
        existing.TitleBlockId);
    }
  }

  private void StorePendingTitleBlockId(
    Entity entity,
    ParsedComponents parsed,
    Guid modelAssetId)
  {
    if (entity.EntityId == null || entity.EntityId.IsEmpty)
    {
      return;
    }

    if (parsed.MemberOfId == Guid.Empty)
    {
      return;
    }

    var titleBlockId = GuidSerializationHelper.FromBigEndianBytes(entity.EntityId);
    if (titleBlockId == Guid.Empty)
    {
      return;
    }

    // The first title block wins, and drawing parts stored earlier are kept.
    // A sentinel member-of id means the title block belongs to the model's own asset.
    var sheetId = parsed.MemberOfId == PersistenceModelIdHelper.SentinelEntityId
      ? modelAssetId
      : parsed.MemberOfId;
    sheetParts.TryGetValue(sheetId, out var existing);
    if (existing.TitleBlockId == Guid.Empty)
    {
      sheetParts[sheetId] = new PendingSheetParts(
        existing.DrawingContentId,
        existing.ImageId,
        titleBlockId);
    }
  }

  /// <summary>
  /// Returns false for a null or empty id, so such entities are never treated as the document.
  /// </summary>
  private static bool IsSentinelEntityId(Entity entity)
  {
    if (entity.EntityId == null || entity.EntityId.IsEmpty)
    {
      return false;
    }

    var id = GuidSerializationHelper.FromBigEndianBytes(entity.EntityId);
    return id == PersistenceModelIdHelper.SentinelEntityId;
  }

  private static bool IsTitleBlockInstance(ParsedComponents parsed)
  {
    // A null or non-Tag value returns false.
    return parsed.Tag is Zalsavex.Data.Tag.V1.Tag tag
      && tag.Category == TagCategory.TitleBlock;
  }

  /// <summary>
  /// Returns the existing list for an id, or creates and registers an empty one, so every caller
  /// shares one list per id.
  /// </summary>
  private static List<Guid> GetReferencedIds(
    Dictionary<Guid, List<Guid>> referencedIds,
    Guid modelId)
  {
    if (!referencedIds.TryGetValue(modelId, out var ids))
    {
      ids = new List<Guid>();
      referencedIds.Add(modelId, ids);
    }

    return ids;
  }
}
