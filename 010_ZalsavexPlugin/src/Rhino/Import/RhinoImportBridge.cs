/*
 * Imports a batch of entity requests into a Rhino document in two phases: meshes for all requests
 * are decoded on the calling thread, then the requests are consumed in time-limited slices on the
 * main thread through the dispatcher until the list is done. Each processed request leaves a
 * RhinoImportReference in the shared context's HostObjects map. Later requests use that map to
 * find their parent, the asset they place and their level. An asset becomes a block definition
 * only when its first mesh arrives, and placements or nested blocks that arrive before their block
 * exists wait in per-reference queues that CreateDefinition drains. Meshes not owned by a usable
 * asset become document meshes, and sibling pieces are merged into one object. EnsureDocument
 * switches undo and redraw off for a new document, and Finish turns them back on.
 */
using System.Diagnostics;
using System.Drawing;
using System.Text;
using Zalsavex.Plugin;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Display;
using RhinoFileSettings = Rhino.ApplicationSettings.FileSettings;

namespace Zalsavex.Plugin.Rhino.Import;

/// <summary>
/// Brings imported entities into a Rhino document: asset geometry becomes block definitions,
/// instances place those blocks, and loose meshes are added to the document directly.
/// </summary>
internal sealed class RhinoImportBridge(
    ILogger<RhinoImportBridge> logger,
    Zalsavex.Plugin.Rhino.UI.Abstractions.MainThreadDispatcher mainThreadDispatcher) : IDesignAppBridge
{
    /// <summary>
    /// User-string keys that AttributesFor writes onto each added object: the entity id the object
    /// stands for, the IFC name of its style source, and a level id found among the stored host
    /// objects.
    /// </summary>
    private const string EntityIdKey = "ZalsavexEntityId";
    private const string IfcKey = "ZalsavexIfc";
    private const string LevelIdKey = "ZalsavexLevelId";
    /// <summary>
    /// Main-thread budget for one ImportOnMainThread call; the check runs after an element is
    /// imported, so a slice finishes the element that crossed the limit before it stops.
    /// </summary>
    private static readonly TimeSpan SliceLimit = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Minimum gap between the progress redraws that RedrawIfDue makes while slices run.
    /// </summary>
    private static readonly TimeSpan RedrawInterval = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Both dependencies are checked at construction, so a missing one fails here rather than
    /// during an import.
    /// </summary>
    private readonly ILogger<RhinoImportBridge> logger = ValidationExtensions.ThrowIfNull(logger, nameof(logger));

    private readonly Zalsavex.Plugin.Rhino.UI.Abstractions.MainThreadDispatcher mainThreadDispatcher =
        ValidationExtensions.ThrowIfNull(mainThreadDispatcher, nameof(mainThreadDispatcher));

    public Guid GetDocumentId()
    {
        // The bridge tracks no document identity and always answers with Guid.Empty.
        return Guid.Empty;
    }

    public IEnumerable<DesignAppEntityReference> GetEntities()
    {
        return [];
    }

    /// <summary>
    /// Preparation runs synchronously on the calling thread before the first await, then
    /// main-thread slices repeat, each resuming at the index the previous one returned. The result
    /// lines up with requests by index; a request whose preparation failed keeps a null entry
    /// because its slice steps past it.
    /// </summary>
    public async Task<IReadOnlyList<DesignAppEntityReference>> ImportEntities(
        IReadOnlyList<EntityImportRequest> requests,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var prepared = new RhinoImportPrepared?[requests.Count];
        var references = new DesignAppEntityReference[requests.Count];
        PrepareRequestsForImport(requests, prepared);

        var next = 0;
        while (next < requests.Count)
        {
            // Cancellation is seen only between slices; a slice already running on the main thread
            // completes before the token is checked again.
            cancellationToken.ThrowIfCancellationRequested();
            // ConfigureAwait(false) lets this loop continue on any thread; only ImportOnMainThread
            // needs the main thread, and it gets there through the dispatcher.
            next = await mainThreadDispatcher
                .InvokeAsync(() => ImportOnMainThread(requests, prepared, references, next))
                .ConfigureAwait(false);
        }

        return references;
    }

    public void Finish(RhinoImportContext context)
    {
        // The streaming flag is cleared before the document check, so it resets even when no
        // document was ever created.
        ValidationExtensions.ThrowIfNull(context, nameof(context));
        PluginFacade.StreamingState.ImportInProgress = false;
        var document = context.Document;
        if (document is null)
        {
            return;
        }

        try
        {
            // Restores the undo and redraw settings that EnsureDocument switched off, then zooms
            // every view to the imported extents.
            document.UndoRecordingEnabled = true;
            document.Views.RedrawEnabled = true;
            foreach (var view in document.Views)
            {
                view.ActiveViewport.ZoomExtents();
            }

            document.Views.Redraw();
        }
        catch (Exception exception)
        {
            // A failure here only loses the view refresh; it is logged and not rethrown out of
            // Finish.
            logger.LogWarning(exception, "Zalsavex import could not refresh the Rhino view.");
        }
    }

    /// <summary>
    /// Decodes every request's mesh before the import on the main thread; a request that
    /// cannot be read stays empty.
    /// </summary>
    private void PrepareRequestsForImport(
        IReadOnlyList<EntityImportRequest> requests,
        RhinoImportPrepared?[] prepared)
    {
        // With no requests there is no context to read, and ContextOf would throw.
        if (requests.Count == 0)
        {
            return;
        }

        // Every request shares the context of the first request.
        var unitScale = ContextOf(requests).UnitScale;
        // The unit scale is read once, before any slice runs, so a value EnsureDocument sets later
        // applies to transforms built during the import but not to meshes prepared here. A failed
        // read leaves prepared[index] null, which ImportOnMainThread steps over without storing
        // anything.
        for (var index = 0; index < requests.Count; index++)
        {
            try
            {
                prepared[index] = RhinoImportGeometry.Prepare(requests[index].Entity, unitScale);
            }
            catch (Exception exception)
            {
                logger.LogWarning(exception, "Zalsavex import did not read entity {EntityId}.", requests[index].Key.EntityId);
            }
        }
    }

    /// <summary>
    /// Only the first request is consulted; the call throws when its context is missing or of
    /// another type, so a batch must carry a RhinoImportContext in its first entry.
    /// </summary>
    private static RhinoImportContext ContextOf(IReadOnlyList<EntityImportRequest> requests)
    {
        return requests.Count > 0 && requests[0].Context is RhinoImportContext context
            ? context
            : throw new InvalidOperationException("Rhino import context is unavailable.");
    }

    /// <summary>
    /// Processes requests from start until the list ends or the slice budget runs out, returning
    /// the index to resume from. Every processed request is written to references and stored in
    /// HostObjects, so later requests, including those in later slices, can find it.
    /// </summary>
    private int ImportOnMainThread(
        IReadOnlyList<EntityImportRequest> requests,
        RhinoImportPrepared?[] prepared,
        DesignAppEntityReference[] references,
        int start)
    {
        if (requests.Count == 0)
        {
            return start;
        }

        var importContext = ContextOf(requests);
        // Only imported elements are timed against this, so skipped, reused and root requests
        // never end a slice on their own.
        var started = Stopwatch.GetTimestamp();
        var next = start;
        while (next < requests.Count)
        {
            // Unreadable requests get no reference and no host object.
            if (prepared[next] is null)
            {
                next++;
                continue;
            }

            var request = requests[next];
            var pending = prepared[next]!;
            var entityId = request.Key.EntityId;
            // An entity id already in HostObjects is returned as is, so an entity that appears
            // twice is imported once.
            if (importContext.HostObjects.TryGetValue(entityId, out var existing)
                && existing is RhinoImportReference existingReference)
            {
                references[next++] = existingReference;
                continue;
            }

            var reference = new RhinoImportReference(request.Entity) { Data = pending };
            // Roots build no geometry; a root from the host model is where the document gets
            // created if it does not exist yet.
            if (pending.Components.IsRoot)
            {
                if (request.ModelId == importContext.HostModelId)
                {
                    EnsureDocument(importContext);
                }

                ReleaseMeshAndStoreHostObject(importContext, entityId, reference);
                references[next++] = reference;
                continue;
            }

            if (importContext.Document is null)
            {
                // Without a Rhino document nothing can be built from this element; it is only stored.
                ReleaseMeshAndStoreHostObject(importContext, entityId, reference);
                references[next++] = reference;
                continue;
            }

            try
            {
                // A failure in one element is logged and the element is still stored so its
                // children can find it; cancellation is let through to stop the import.
                ImportElement(importContext, reference, pending.Components);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogWarning(exception, "Zalsavex import skipped entity {EntityId}.", entityId);
            }

            ReleaseMeshAndStoreHostObject(importContext, entityId, reference);
            references[next++] = reference;
            // The budget is checked only after the element is stored, so the returned index
            // already points past it.
            if (ElapsedSince(started) >= SliceLimit)
            {
                break;
            }
        }

        // Runs once per slice, so progress shows at most every RedrawInterval while redraw is
        // otherwise off.
        RedrawIfDue(importContext);
        return next;
    }

    /// <summary>
    /// Redraws the document at most once per interval while the import runs.
    /// </summary>
    private static void RedrawIfDue(RhinoImportContext importContext)
    {
        var document = importContext.Document;
        // A zero timestamp means no redraw has happened yet, so the first slice with a document
        // redraws.
        if (document is null
            || (importContext.LastRedrawTimestamp != 0 && ElapsedSince(importContext.LastRedrawTimestamp) < RedrawInterval))
        {
            return;
        }

        importContext.LastRedrawTimestamp = Stopwatch.GetTimestamp();
        // Redraw is enabled only around this call and then switched off again, keeping the
        // import's disabled state.
        document.Views.RedrawEnabled = true;
        document.Views.Redraw();
        document.Views.RedrawEnabled = false;
    }

    private void EnsureDocument(RhinoImportContext importContext)
    {
        // The document is created once per context; later calls return at once.
        if (importContext.Document is not null)
        {
            return;
        }

        var template = RhinoFileSettings.TemplateFile;
        // A configured template that is missing on disk is dropped, so RhinoDoc.Create starts with
        // no template instead.
        if (string.IsNullOrEmpty(template) || !File.Exists(template))
        {
            template = null;
        }

        var document = RhinoDoc.Create(template)
            ?? throw new InvalidOperationException("Rhino did not create the import document.");
        // The model is set to meters without scaling existing objects, and a Perspective view is
        // added if the template gave no active view.
        document.AdjustModelUnitSystem(UnitSystem.Meters, false);
        if (document.Views.ActiveView is null
            && document.Views.Add("Perspective", DefinedViewportProjection.Perspective, new Rectangle(0, 0, 300, 200), false) is null)
        {
            throw new InvalidOperationException("Rhino did not create the import view.");
        }

        importContext.Document = document;
        importContext.Materials = new MaterialCache(document);
        // UnitScale converts source meters into the model unit, which is 1 once the model is in
        // meters; any non-positive or non-finite result falls back to 1.
        var scale = RhinoMath.UnitScale(UnitSystem.Meters, document.ModelUnitSystem);
        importContext.UnitScale = scale is > 0 and not double.NaN and not double.PositiveInfinity
            ? scale
            : 1;
        // Undo and redraw stay off until Finish; RedrawIfDue lifts redraw only briefly for
        // progress.
        document.UndoRecordingEnabled = false;
        document.Views.RedrawEnabled = false;
        // Any earlier binding of the import state is released before the project view model
        // attaches to it.
        importContext.ImportState.Unbind?.Invoke();
        PluginFacade.StreamingState.ProjectViewModel.AttachImport(importContext.ImportState);
        logger.LogInformation("Zalsavex import started a new document.");
    }

    private void ImportElement(
        RhinoImportContext importContext,
        RhinoImportReference reference,
        ImportComponents components)
    {
        // Kinds not listed add nothing; spatial entities only record their id.
        switch (components.Kind)
        {
            case EntityImportKind.Spatial:
                importContext.ImportedLevelIds.Add(components.EntityId);
                break;
            case EntityImportKind.Asset:
                ImportAsset(importContext, reference, components);
                break;
            case EntityImportKind.Instance:
                ImportInstance(importContext, reference, components);
                break;
            case EntityImportKind.Mesh:
                ImportMesh(importContext, reference, components);
                break;
        }
    }

    private static void ImportAsset(
        RhinoImportContext importContext,
        RhinoImportReference reference,
        ImportComponents components)
    {
        // A missing category counts as generic, which is neither a shell nor skipped.
        var category = reference.Data?.Category ?? DomainRevitCategory.OST_Generic;
        var skip = RhinoImportGeometry.IsShellCategory(category)
            || category == DomainRevitCategory.OST_Levels
            || category == DomainRevitCategory.OST_ProjectInformation
            || IsIgnoredName(components.Name);
        // IsShellAsset is set even for skipped shells, because ImportInstance and ImportMesh send
        // shell geometry through PlaceShellInstance and HoldShellMesh rather than a normal block.
        reference.IsShellAsset = RhinoImportGeometry.IsShellCategory(category);
        if (skip)
        {
            // A skipped asset never gets a block from ImportMesh: its meshes fall through to
            // document meshes, unless it is a shell, whose meshes are held for a shared block.
            reference.SkipDefinition = true;
            return;
        }

        // No block is made yet; it is created when the asset's first mesh arrives through
        // ImportMesh.
        importContext.ImportedAssetIds.Add(components.EntityId);
    }

    private void ImportInstance(
        RhinoImportContext importContext,
        RhinoImportReference reference,
        ImportComponents components)
    {
        // parent is the asset this instance belongs to and target is the asset it places; either
        // is null while its request has not been stored.
        var parent = Find(importContext, components.MemberOfId);
        var target = Find(importContext, components.InstanceEntityId);
        // The transform uses the context's UnitScale as it stands when this instance is imported.
        var transform = MatrixToTransform(reference.Data?.Matrix, importContext.UnitScale);
        var hostIsAsset = parent is { Data.Components.IsAsset: true, SkipDefinition: false };
        var targetIsAsset = target is { Data.Components.IsAsset: true, SkipDefinition: false };
        // An instance inside one usable asset that places another becomes a nested block
        // reference; otherwise a usable target is placed in the document now or once its block
        // exists.
        if (hostIsAsset && targetIsAsset)
        {
            Nest(importContext, reference, parent!, target!, transform);
        }
        else if (targetIsAsset)
        {
            if (target!.DefinitionIndex < 0)
            {
                // The placement is queued by entity id; this instance's reference is stored in
                // HostObjects right after the element returns, so PlacePending can look it up when
                // the block is created.
                target.PendingPlacements.Add((components.EntityId, transform));
            }
            else
            {
                PlaceInstance(importContext, reference, target, transform);
            }
        }
        else if (target?.IsShellAsset == true
            && target.SkipDefinition
            && (!components.HasMesh || reference.Data?.Mesh is null))
        {
            // The instance has no mesh of its own, so it places the shell's shared block.
            PlaceShellInstance(importContext, reference, target, transform);
        }
        else if (components.HasMesh && reference.Data?.Mesh is not null)
        {
            // The instance's own mesh stands in for the target; MeshConsumed makes ImportMesh drop
            // this instance's child meshes later.
            AddDocumentMesh(importContext, reference, reference, components.EntityId);
            reference.MeshConsumed = true;
        }
    }

    private void ImportMesh(
        RhinoImportContext importContext,
        RhinoImportReference reference,
        ImportComponents components)
    {
        // The parent decides where the mesh goes: into the document under a root, held for a
        // skipped shell, into a usable asset's block, dropped under an instance that used its own
        // mesh, merged into a parent's document mesh, or added as a new document mesh.
        var parent = Find(importContext, components.MemberOfId);
        if (parent?.Data?.Components.IsRoot == true)
        {
            AddDocumentMesh(importContext, reference, reference, components.EntityId);
            return;
        }

        if (parent?.IsShellAsset == true && parent.SkipDefinition)
        {
            HoldShellMesh(importContext, parent, reference, components);
            return;
        }

        if (parent?.Data?.Components.IsAsset == true && !parent.SkipDefinition)
        {
            AddDefinitionGeometry(
                importContext,
                parent,
                reference.Data?.Mesh,
                AttributesFor(importContext, reference, reference, components.EntityId));
            return;
        }

        if (parent?.MeshConsumed == true)
        {
            return;
        }

        if (parent?.IsDocumentMesh == true)
        {
            AppendDocumentMesh(importContext, parent.ObjectId, reference.Data?.Mesh);
            return;
        }

        // The new object is tagged with the parent's id when it has one, and styled from the asset
        // behind the parent when FindAsset returns one.
        var taggedId = parent is not null && components.HasMember
            ? components.MemberOfId
            : components.EntityId;
        AddDocumentMesh(importContext, reference, FindAsset(importContext, parent) ?? reference, taggedId);
        if (parent is not null && parent.ObjectId == Guid.Empty)
        {
            parent.ObjectId = reference.ObjectId;
            parent.IsDocumentMesh = reference.IsDocumentMesh;
        }
    }

    private void Nest(
        RhinoImportContext importContext,
        RhinoImportReference instance,
        RhinoImportReference parent,
        RhinoImportReference target,
        Transform transform)
    {
        // A block cannot hold a reference to itself, so a target sharing the parent's block is
        // skipped.
        if (target.DefinitionId != Guid.Empty && target.DefinitionId == parent.DefinitionId)
        {
            return;
        }

        // With both blocks present the reference goes in now. If the target block is missing, the
        // parent waits in the target's NestedHosts; if only the parent block is missing, the
        // target waits in the parent's PendingChildren. CreateDefinition drains both queues.
        if (target.DefinitionId != Guid.Empty && parent.DefinitionIndex >= 0)
        {
            AddNestedInstance(importContext, parent, target, instance, transform);
        }
        else if (target.DefinitionId == Guid.Empty)
        {
            target.NestedHosts.Add((parent, transform, instance));
        }
        else
        {
            parent.PendingChildren.Add((target, transform, instance));
        }
    }

    private void AddDefinitionGeometry(
        RhinoImportContext importContext,
        RhinoImportReference asset,
        Mesh? mesh,
        ObjectAttributes attributes)
    {
        // Meshes that arrive before a document exists, or with nothing decoded, are dropped.
        if (importContext.Document is null || mesh is null)
        {
            return;
        }

        // The first mesh creates the block; later meshes are added to it.
        if (asset.DefinitionIndex < 0)
        {
            CreateDefinition(importContext, asset, mesh, attributes);
        }
        else
        {
            AppendDefinitionGeometry(importContext.Document, asset, mesh, attributes);
        }
    }

    private void CreateDefinition(
        RhinoImportContext importContext,
        RhinoImportReference asset,
        GeometryBase geometry,
        ObjectAttributes attributes)
    {
        var document = importContext.Document ?? throw new InvalidOperationException("Rhino import document is unavailable.");
        var name = BlockName(document, asset.Data?.Components);
        // The block's base point is the origin, so the instance transforms alone position each
        // placement.
        var index = document.InstanceDefinitions.Add(
            name,
            string.Empty,
            Point3d.Origin,
            [geometry],
            [attributes]);
        // On failure DefinitionIndex stays negative, so the asset's next mesh tries to create the
        // block again and queued work keeps waiting.
        if (index < 0)
        {
            logger.LogWarning("Zalsavex import did not create block {Name}.", name);
            return;
        }

        var definition = document.InstanceDefinitions[index];
        asset.DefinitionIndex = definition.Index;
        asset.DefinitionId = definition.Id;
        asset.DefinitionName = name;
        // With the block in place, three queues are drained: placements waiting for this block,
        // children waiting for it as their host, and hosts waiting to nest it.
        PlacePending(importContext, asset);
        AddPendingChildren(importContext, asset);
        AddNestedHosts(importContext, asset);
    }

    private void PlacePending(RhinoImportContext importContext, RhinoImportReference asset)
    {
        // The queue is copied and cleared before the loop, so the loop works on a fixed snapshot
        // and no entry is handled twice.
        var pending = new List<(Guid EntityId, Transform Transform)>(asset.PendingPlacements);
        asset.PendingPlacements.Clear();
        foreach (var (entityId, transform) in pending)
        {
            // Entries whose id is not in HostObjects, including an empty id, are dropped along
            // with the snapshot.
            if (importContext.HostObjects.TryGetValue(entityId, out var host) && host is RhinoImportReference reference)
            {
                PlaceInstance(importContext, reference, asset, transform);
            }
        }
    }

    private void AddPendingChildren(RhinoImportContext importContext, RhinoImportReference asset)
    {
        var pending = new List<(RhinoImportReference Target, Transform Transform, RhinoImportReference Instance)>(asset.PendingChildren);
        asset.PendingChildren.Clear();
        foreach (var (target, transform, instance) in pending)
        {
            AddNestedInstance(importContext, asset, target, instance, transform);
        }
    }

    private void AddNestedHosts(RhinoImportContext importContext, RhinoImportReference asset)
    {
        // A host whose block does not exist yet takes this asset into its PendingChildren, to be
        // nested when the host's own CreateDefinition runs.
        var hosts = new List<(RhinoImportReference Parent, Transform Transform, RhinoImportReference Instance)>(asset.NestedHosts);
        asset.NestedHosts.Clear();
        foreach (var (parent, transform, instance) in hosts)
        {
            if (parent.DefinitionIndex >= 0)
            {
                AddNestedInstance(importContext, parent, asset, instance, transform);
            }
            else
            {
                parent.PendingChildren.Add((asset, transform, instance));
            }
        }
    }

    private void AddNestedInstance(
        RhinoImportContext importContext,
        RhinoImportReference parent,
        RhinoImportReference target,
        RhinoImportReference instance,
        Transform transform)
    {
        // Nesting needs the target block's id and an existing parent block; otherwise the call
        // does nothing and queues nothing.
        if (importContext.Document is null || target.DefinitionId == Guid.Empty || parent.DefinitionIndex < 0)
        {
            return;
        }

        var geometry = new InstanceReferenceGeometry(target.DefinitionId, transform);
        var attributes = AttributesFor(importContext, instance, target, instance.Data?.Components.EntityId ?? Guid.Empty);
        // These overrides replace the material and color source that AttributesFor may have
        // chosen, so the nested reference takes its look from its parent.
        attributes.ColorSource = ObjectColorSource.ColorFromParent;
        attributes.MaterialSource = ObjectMaterialSource.MaterialFromParent;
        AppendDefinitionGeometry(importContext.Document, parent, geometry, attributes);
    }

    private void AppendDefinitionGeometry(
        RhinoDoc document,
        RhinoImportReference asset,
        GeometryBase geometry,
        ObjectAttributes attributes)
    {
        if (asset.DefinitionIndex < 0)
        {
            return;
        }

        // The block is found by its stored name, not by index; DefinitionName is set only when
        // CreateDefinition succeeds.
        var definition = document.InstanceDefinitions.Find(asset.DefinitionName);
        if (definition is null)
        {
            return;
        }

        // ModifyGeometry replaces a block's whole content, so every existing object is duplicated
        // and passed again with the new piece at the end; objects without geometry are left out.
        var existing = definition.GetObjects() ?? [];
        var geometries = new List<GeometryBase>(existing.Length + 1);
        var attributesList = new List<ObjectAttributes>(existing.Length + 1);
        foreach (var item in existing)
        {
            var geometryCopy = item.Geometry?.Duplicate();
            if (geometryCopy is not null)
            {
                geometries.Add(geometryCopy);
                attributesList.Add(item.Attributes.Duplicate());
            }
        }

        geometries.Add(geometry);
        attributesList.Add(attributes);
        if (!document.InstanceDefinitions.ModifyGeometry(definition.Index, geometries, attributesList))
        {
            logger.LogWarning("Zalsavex import did not update block {Name}.", asset.DefinitionName);
            return;
        }

        // Index and id are read again by name after the change and stored on the asset.
        definition = document.InstanceDefinitions.Find(asset.DefinitionName);
        if (definition is not null)
        {
            asset.DefinitionIndex = definition.Index;
            asset.DefinitionId = definition.Id;
        }
    }

    private void PlaceInstance(
        RhinoImportContext importContext,
        RhinoImportReference reference,
        RhinoImportReference asset,
        Transform transform)
    {
        // Placement needs an existing block; callers queue on PendingPlacements while it is
        // missing.
        if (importContext.Document is null || asset.DefinitionIndex < 0)
        {
            return;
        }

        var attributes = AttributesFor(importContext, reference, asset, reference.Data?.Components.EntityId ?? Guid.Empty);
        attributes.ColorSource = ObjectColorSource.ColorFromParent;
        attributes.MaterialSource = ObjectMaterialSource.MaterialFromParent;
        // An empty returned id means nothing was added; it is logged and ObjectId stays unchanged.
        var id = importContext.Document.Objects.AddInstanceObject(asset.DefinitionIndex, transform, attributes);
        if (id == Guid.Empty)
        {
            logger.LogWarning("Zalsavex import did not place block {Name}.", asset.DefinitionName);
            return;
        }

        reference.ObjectId = id;
    }

    private static void AddDocumentMesh(
        RhinoImportContext importContext,
        RhinoImportReference reference,
        RhinoImportReference styleSource,
        Guid taggedId)
    {
        // Needs both a document and a decoded mesh, so it must run before
        // ReleaseMeshAndStoreHostObject clears the mesh.
        if (importContext.Document is null || reference.Data?.Mesh is null)
        {
            return;
        }

        var attributes = AttributesFor(importContext, reference, styleSource, taggedId);
        var id = importContext.Document.Objects.AddMesh(reference.Data.Mesh, attributes);
        if (id == Guid.Empty)
        {
            return;
        }

        // IsDocumentMesh lets later sibling meshes be merged into this object through
        // AppendDocumentMesh.
        reference.ObjectId = id;
        reference.IsDocumentMesh = true;
    }

    private static void AppendDocumentMesh(RhinoImportContext importContext, Guid objectId, Mesh? mesh)
    {
        if (importContext.Document is null || mesh is null || objectId == Guid.Empty)
        {
            return;
        }

        // Only an existing mesh object can be extended; a missing object or other geometry leaves
        // the document unchanged.
        var hostObject = importContext.Document.Objects.FindId(objectId);
        if (hostObject?.Geometry is not Mesh existing)
        {
            return;
        }

        // A new mesh is built from the old and new pieces, normals are recomputed across the
        // whole, and it is swapped in under the same object id.
        var combined = new Mesh();
        combined.Append(existing);
        combined.Append(mesh);
        combined.Normals.ComputeNormals();
        importContext.Document.Objects.Replace(objectId, combined);
    }

    private static ObjectAttributes AttributesFor(
        RhinoImportContext importContext,
        RhinoImportReference reference,
        RhinoImportReference styleSource,
        Guid taggedId)
    {
        // Name and level come from reference, while the IFC name and material come from
        // styleSource, so an instance or child mesh can look like the asset it belongs to.
        var attributes = new ObjectAttributes
        {
            Name = DisplayName(reference.Data?.Components)
        };
        if (taggedId != Guid.Empty)
        {
            attributes.SetUserString(EntityIdKey, taggedId.ToString("D"));
        }

        var ifc = styleSource.Data?.IfcName;
        if (!string.IsNullOrWhiteSpace(ifc))
        {
            attributes.SetUserString(IfcKey, ifc);
        }

        var levelId = KnownLevelId(importContext, reference.Data?.Components);
        if (levelId != Guid.Empty)
        {
            attributes.SetUserString(LevelIdKey, levelId.ToString("D"));
        }

        if (importContext.Materials is not null)
        {
            // A missing base color uses the cache default; only a valid material index switches
            // the object to material-driven color.
            var materialIndex = importContext.Materials.GetMaterialIndex(
                styleSource.Data?.BaseColor ?? MaterialCache.DefaultBaseColor);
            if (materialIndex >= 0)
            {
                attributes.MaterialIndex = materialIndex;
                attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                attributes.ColorSource = ObjectColorSource.ColorFromMaterial;
            }
        }

        return attributes;
    }

    /// <summary>
    /// Example: a second asset named "Door" finds "Door" taken and becomes "Door-" followed by the
    /// first 8 hex digits of its entity id.
    /// </summary>
    private static string BlockName(RhinoDoc document, ImportComponents? components)
    {
        // A blank name falls back to the entity id as 32 hex digits, and missing components fall
        // back to a fixed name.
        var baseName = string.IsNullOrWhiteSpace(components?.Name)
            ? components?.EntityId.ToString("N") ?? "Zalsavex"
            : components.Name;
        var name = Sanitize(baseName);
        // Names are cut to 180 characters before the uniqueness check.
        if (name.Length > 180)
        {
            name = name[..180];
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            name = "Zalsavex";
        }

        if (document.InstanceDefinitions.Find(name) is null)
        {
            return name;
        }

        return components is null ? name : $"{name}-{components.EntityId.ToString("N")[..8]}";
    }

    private static string Sanitize(string name)
    {
        var builder = new StringBuilder(name.Length);
        var source = name.Trim();
        for (var i = 0; i < source.Length; i++)
        {
            var c = source[i];
            // Control characters below 32 and the listed separators become underscores; for
            // example " A/B: C " becomes "A_B_ C".
            builder.Append(c is < (char)32 or '/' or '\\' or ':' or '?' or '*' or '<' or '>' or '{' or '}' or '|' or '"' ? '_' : c);
        }

        return builder.ToString().Trim();
    }

    private static string DisplayName(ImportComponents? components)
    {
        // Blank names become empty, so no object gets a whitespace-only name.
        return string.IsNullOrWhiteSpace(components?.Name) ? string.Empty : components.Name;
    }

    private static Guid KnownLevelId(RhinoImportContext importContext, ImportComponents? components)
    {
        if (components is null)
        {
            return Guid.Empty;
        }

        // Returns the first listed level that is already stored in HostObjects; a level whose
        // request comes later is not yet known here.
        foreach (var levelId in components.LevelIds)
        {
            if (Find(importContext, levelId) is not null)
            {
                return levelId;
            }
        }

        return Guid.Empty;
    }

    private static RhinoImportReference? Find(RhinoImportContext importContext, Guid entityId)
    {
        // Guid.Empty is never looked up, and host objects of another type count as missing.
        return entityId != Guid.Empty
            && importContext.HostObjects.TryGetValue(entityId, out var reference)
            && reference is RhinoImportReference imported
            ? imported
            : null;
    }

    private static RhinoImportReference? FindAsset(
        RhinoImportContext importContext,
        RhinoImportReference? parent)
    {
        if (parent is null)
        {
            return null;
        }

        // A parent that is an asset, has a block or is a shell styles its own meshes; an instance
        // parent hands over to the asset it places, which may be null.
        if (parent.IsShellAsset || parent.DefinitionIndex >= 0 || parent.Data?.Components.IsAsset == true)
        {
            return parent;
        }

        if (parent.Data?.Components is not { IsInstance: true } components)
        {
            return parent;
        }

        return Find(importContext, components.InstanceEntityId);
    }

    private static Transform MatrixToTransform(double[]? matrix, double scale)
    {
        // Null or short matrices give identity. The 12 values are read as three rows of four, with
        // the 3x3 part copied as is and only the translation column scaled; the bottom row stays
        // identity. Example: matrix[3] = 2.5 with scale 1000 gives M03 = 2500.
        if (matrix is not { Length: >= 12 })
        {
            return Transform.Identity;
        }

        return Transform.Identity with
        {
            M00 = matrix[0],
            M01 = matrix[1],
            M02 = matrix[2],
            M03 = matrix[3] * scale,
            M10 = matrix[4],
            M11 = matrix[5],
            M12 = matrix[6],
            M13 = matrix[7] * scale,
            M20 = matrix[8],
            M21 = matrix[9],
            M22 = matrix[10],
            M23 = matrix[11] * scale
        };
    }

    private static bool IsIgnoredName(string? name)
    {
        // Case-insensitive substring match; a blank name never matches.
        return !string.IsNullOrWhiteSpace(name)
            && name.IndexOf("level head", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static TimeSpan ElapsedSince(long start)
    {
        // Converts Stopwatch ticks to time; at 10,000,000 ticks per second, a difference of
        // 5,000,000 ticks is 0.5 s, which reaches SliceLimit.
        return TimeSpan.FromSeconds((double)(Stopwatch.GetTimestamp() - start) / Stopwatch.Frequency);
    }

    private void PlaceShellInstance(
        RhinoImportContext importContext,
        RhinoImportReference reference,
        RhinoImportReference target,
        Transform transform)
    {
        // Marked first, so shell meshes held after this point go straight into the shared block
        // through HoldShellMesh.
        target.HasShellInstances = true;
        // If no mesh has been held yet, no block can be made and the placement waits in
        // PendingPlacements.
        if (target.DefinitionIndex < 0 && target.ShellMeshes.Count > 0)
        {
            EnsureShellDefinition(importContext, target);
        }

        if (target.DefinitionIndex >= 0)
        {
            PlaceInstance(importContext, reference, target, transform);
        }
        else
        {
            target.PendingPlacements.Add((reference.Data?.Components.EntityId ?? Guid.Empty, transform));
        }
    }

    /// <summary>
    /// Turns a shell's held meshes into a block once an instance of the shell is placed.
    /// </summary>
    private void EnsureShellDefinition(RhinoImportContext importContext, RhinoImportReference asset)
    {
        if (asset.DefinitionIndex >= 0 || asset.ShellMeshes.Count == 0 || importContext.Document is null)
        {
            return;
        }

        // Queued placements are taken out first because CreateDefinition drains PendingPlacements
        // itself; holding them back places them only after every held piece has been appended. If
        // the block fails they are put back.
        var pending = new List<(Guid EntityId, Transform Transform)>(asset.PendingPlacements);
        asset.PendingPlacements.Clear();
        var (mesh, attributes) = asset.ShellMeshes[0];
        CreateDefinition(importContext, asset, mesh, attributes);
        if (asset.DefinitionIndex < 0)
        {
            asset.PendingPlacements.AddRange(pending);
            return;
        }

        // Index 0 already seeded the block, so appending starts at 1.
        for (var index = 1; index < asset.ShellMeshes.Count; index++)
        {
            var (piece, pieceAttributes) = asset.ShellMeshes[index];
            AppendDefinitionGeometry(importContext.Document, asset, piece, pieceAttributes);
        }

        asset.PendingPlacements.AddRange(pending);
        PlacePending(importContext, asset);
    }

    private void HoldShellMesh(
        RhinoImportContext importContext,
        RhinoImportReference parent,
        RhinoImportReference reference,
        ImportComponents components)
    {
        // The mesh is duplicated because ReleaseMeshAndStoreHostObject clears the reference's own
        // mesh after this call.
        var mesh = reference.Data?.Mesh?.DuplicateMesh();
        if (mesh is null)
        {
            return;
        }

        // Tagged with the owning element's id when there is one.
        var taggedId = components.HasMember ? components.MemberOfId : components.EntityId;
        var attributes = AttributesFor(importContext, reference, parent, taggedId);
        // Every piece is kept in ShellMeshes, which EnsureShellDefinition uses to seed the block.
        parent.ShellMeshes.Add((mesh, attributes));
        if (!parent.HasShellInstances)
        {
            // No instance of the shell has been placed yet, so the mesh waits.
            return;
        }

        // An instance of the shell exists, so this piece joins the shared block.
        AddDefinitionGeometry(importContext, parent, mesh, attributes);
    }

    private static void ReleaseMeshAndStoreHostObject(
        RhinoImportContext importContext,
        Guid entityId,
        RhinoImportReference reference)
    {
        // Drops the decoded mesh and the raw mesh components once the element is handled, so
        // stored references carry no mesh; shell pieces survive only as the copies in ShellMeshes.
        if (reference.Data is not null)
        {
            reference.Data.Mesh = null;
        }

        var entity = reference.Entity;
        // Walks backwards so RemoveAt does not shift indices still to be visited.
        for (var index = entity.Components.Count - 1; index >= 0; index--)
        {
            if (entity.Components[index].TypeTag == ComponentTypeTags.Mesh)
            {
                entity.Components.RemoveAt(index);
            }
        }

        // Indexer assignment overwrites any earlier entry for the same id.
        importContext.HostObjects[entityId] = reference;
    }
}
