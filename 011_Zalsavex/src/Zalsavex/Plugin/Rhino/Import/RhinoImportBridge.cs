/*
 * Imports a batch of entity requests into a Rhino document in two passes. First, every request's
 * persistent data is read into a prepared result. Then the main thread works through the requests
 * in time-bounded slices, and each slice returns the index where the next one resumes. A root
 * entity creates the document, assets become block definitions, instances place or nest those
 * blocks, and meshes go into a definition or become document meshes. Arrival order is not assumed:
 * work that reaches an asset before its definition exists is queued on its reference and drained
 * once CreateDefinition succeeds, with all cross-slice state kept in RhinoImportContext.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Models.Domain;
using Microsoft.Extensions.Logging;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Zalsavex.Plugin.Rhino.UI.Abstractions;

namespace Zalsavex.Plugin.Rhino.Import;

/// <summary>Creates and rebuilds Rhino document state for Zalsavex imports.</summary>
internal sealed partial class RhinoImportBridge : IDesignAppBridge
{
    /// <summary>
    /// User-string keys under which AttributesFor tags created Rhino objects with the entity id,
    /// IFC name and level id.
    /// </summary>
    private const string EntityIdKey = "ZalsavexEntityId";
    private const string IfcKey = "ZalsavexIfc";
    private const string LevelIdKey = "ZalsavexLevelId";

    /// <summary>
    /// Main-thread budget for one slice. It is only checked after an element goes through
    /// ImportElement, so a slice can overrun by one element's cost, and retained, root or deferred
    /// entries never end a slice.
    /// </summary>
    private static readonly TimeSpan SliceLimit = TimeSpan.FromMilliseconds(500);
    /// <summary>
    /// Minimum gap between the intermediate redraws made by RedrawIfDue.
    /// </summary>
    private static readonly TimeSpan RedrawInterval = TimeSpan.FromSeconds(2);
    private readonly ILogger<RhinoImportBridge> logger;
    private readonly MainThreadDispatcher mainThreadDispatcher;

    public RhinoImportBridge(ILogger<RhinoImportBridge> logger, MainThreadDispatcher mainThreadDispatcher)
    {
        this.logger = logger.ThrowIfNull(nameof(logger));
        this.mainThreadDispatcher = mainThreadDispatcher.ThrowIfNull(nameof(mainThreadDispatcher));
    }

    public Guid GetDocumentId()
    {
        return Guid.Empty;
    }

    public IEnumerable<DesignAppEntityReference> GetEntities()
    {
        return Array.Empty<DesignAppEntityReference>();
    }

    /// <summary>
    /// Prepares every request first, then keeps dispatching ImportOnMainThread with the index it
    /// last returned until all requests are processed. Cancellation is checked only between slices,
    /// never inside one.
    /// </summary>
    public async Task<IReadOnlyList<DesignAppEntityReference>> ImportEntities(
        IReadOnlyList<EntityImportRequest> requests, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Both arrays are parallel to requests. A request whose preparation threw keeps a null
        // prepared entry, is skipped on the main thread, and leaves its reference slot unset.
        var prepared = new RhinoImportPrepared?[requests.Count];
        var references = new DesignAppEntityReference[requests.Count];

        PrepareRequestsForImport(requests, prepared);

        for (var next = 0; next < requests.Count;)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The lambda reads next when it runs, which is before the awaited result is assigned
            // back. The loop therefore resumes exactly where the previous slice stopped and ends
            // once the returned index reaches requests.Count.
            next = await mainThreadDispatcher.InvokeAsync(
                    () => ImportOnMainThread(requests, prepared, references, next))
                .ConfigureAwait(false);
        }

        return references;
    }

    /// <summary>Reads persistent Rhino data into per-entity import prepass results.</summary>
    private void PrepareRequestsForImport(
        IReadOnlyList<EntityImportRequest> requests, RhinoImportPrepared?[] prepared)
    {
        // Returning here also keeps ContextOf from throwing on an empty batch.
        if (requests.Count == 0)
        {
            return;
        }

        // The first request's context serves the whole batch, and a missing context throws out of
        // ImportEntities rather than being logged per entity. Prepare uses the unit scale the
        // context holds now, before EnsureDocument may set it for a new document.
        var unitScale = ContextOf(requests).UnitScale;
        for (var i = 0; i < requests.Count; i++)
        {
            try
            {
                prepared[i] = RhinoImportGeometry.Prepare(requests[i].Entity, unitScale);
            }
            catch (Exception exception)
            {
                // The failure is logged and prepared[i] stays null, so one unreadable entity does
                // not abort the batch.
                logger.LogWarning(
                    exception,
                    "Zalsavex import did not read entity {EntityId}.",
                    requests[i].Key.EntityId);
            }
        }
    }

    /// <summary>
    /// Only the first request's Context is inspected; the others are assumed to share it.
    /// </summary>
    private static RhinoImportContext ContextOf(IReadOnlyList<EntityImportRequest> requests)
    {
        if (requests.Count > 0 && requests[0].Context is RhinoImportContext context)
        {
            return context;
        }

        throw new InvalidOperationException("Rhino import context is unavailable.");
    }

    /// <summary>Imports one bounded slice of Rhino host objects on the main thread and yields when the slice is exhausted.</summary>
    private int ImportOnMainThread(
        IReadOnlyList<EntityImportRequest> requests,
        RhinoImportPrepared?[] prepared,
        DesignAppEntityReference[] references,
        int start)
    {
        // Returns start unchanged for an empty batch, which cannot occur from ImportEntities
        // because its loop does not run then.
        if (requests.Count == 0)
        {
            return start;
        }

        var importContext = ContextOf(requests);
        // Start of this slice in Stopwatch ticks, compared against SliceLimit via ElapsedSince.
        var slice = Stopwatch.GetTimestamp();
        var next = start;

        for (; next < requests.Count; next++)
        {
            if (prepared[next] is null)
            {
                continue;
            }

            var request = requests[next];
            var data = prepared[next]!;
            var entityId = request.Key.EntityId;

            // An entity already held in HostObjects reuses its stored reference and creates no
            // Rhino objects. This also covers a duplicate id later in the same batch, because the
            // first occurrence is stored before the second is reached.
            if (importContext.HostObjects.TryGetValue(entityId, out var existing) && existing is RhinoImportReference retained)
            {
                references[next] = retained;
                continue;
            }

            var reference = new RhinoImportReference(request.Entity)
            {
                Data = data,
            };

            // A root only creates the document when it belongs to the host model; any other root
            // is just recorded. Either way roots produce no geometry and do not count toward the
            // slice check.
            if (data.Components.IsRoot)
            {
                if (request.ModelId == importContext.HostModelId)
                {
                    EnsureDocument(importContext);
                }

                ReleaseMeshAndStoreHostObject(importContext, entityId, reference);
                references[next] = reference;
                continue;
            }

            // Without a document, the entity is still recorded so later entities can find it with
            // Find, but it gets no Rhino geometry.
            if (importContext.Document is null)
            {
                // A non-root entity arrived before its root.
                ReleaseMeshAndStoreHostObject(importContext, entityId, reference);
                references[next] = reference;
                continue;
            }

            // Any failure except cancellation is logged, and the entity is still stored below so
            // that dependants can find it.
            try
            {
                ImportElement(importContext, reference, data.Components);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                logger.LogWarning(
                    exception,
                    "Zalsavex import skipped entity {EntityId}.",
                    entityId);
            }

            ReleaseMeshAndStoreHostObject(importContext, entityId, reference);
            references[next] = reference;

            // next is advanced before breaking so the returned index points past the element just
            // finished. When the loop runs to the end, next already equals requests.Count.
            if (ElapsedSince(slice) >= SliceLimit)
            {
                next++;
                break;
            }
        }

        // Runs after every slice, but it only redraws when RedrawIfDue finds one is due.
        RedrawIfDue(importContext);
        return next;
    }

    /// <summary>Coalesces intermediate redraws during one long import.</summary>
    private static void RedrawIfDue(RhinoImportContext importContext)
    {
        var document = importContext.Document;
        // A zero timestamp means no redraw has happened yet, so the first slice with a document
        // redraws at once. After that, slices of about 500 ms give a redraw roughly every fourth
        // or fifth slice.
        var hasUnredrawnGeometry = importContext.LastRedrawTimestamp == 0
                                   || ElapsedSince(importContext.LastRedrawTimestamp) >= RedrawInterval;
        if (document is null || !hasUnredrawnGeometry)
        {
            return;
        }

        importContext.LastRedrawTimestamp = Stopwatch.GetTimestamp();
        // Redraw is switched on just for this call because EnsureDocument disabled it. It is
        // switched off again so that objects added during the next slices do not trigger redraws.
        document.Views.RedrawEnabled = true;
        document.Views.Redraw();
        document.Views.RedrawEnabled = false;
    }

    /// <summary>Completes document state after all requests have been imported.</summary>
    public void Finish(RhinoImportContext context)
    {
        context.ThrowIfNull(nameof(context));
        // The flag is cleared before the document check, so it resets even when no document was
        // ever created.
        PluginFacade.StreamingState.ImportInProgress = false;

        var document = context.Document;
        if (document is null)
        {
            return;
        }

        try
        {
            // Restores the undo recording and redraw that EnsureDocument turned off. Any failure
            // while zooming or redrawing is only logged, so Finish does not throw for view
            // problems.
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
            logger.LogWarning(exception, "Zalsavex import could not refresh the Rhino view.");
        }
    }

    private void EnsureDocument(RhinoImportContext importContext)
    {
        // Idempotent: only the first root of the host model creates a document, and later roots
        // reuse it.
        if (importContext.Document is not null)
        {
            return;
        }

        // The configured template is used only when it names an existing file; otherwise null is
        // passed to RhinoDoc.Create.
        var template = global::Rhino.ApplicationSettings.FileSettings.TemplateFile;
        if (string.IsNullOrEmpty(template) || !File.Exists(template))
        {
            template = null;
        }

        var document = RhinoDoc.Create(template)
            ?? throw new InvalidOperationException("Rhino did not create the import document.");
        // Switches model units to meters without scaling existing objects, since the second
        // argument is false.
        document.AdjustModelUnitSystem(UnitSystem.Meters, false);
        // A perspective view is added only when the new document has no active view. If that also
        // fails, the import stops with an exception.
        if (document.Views.ActiveView is null &&
            document.Views.Add("Perspective", DefinedViewportProjection.Perspective, new Rectangle(0, 0, 300, 200), false) is null)
        {
            throw new InvalidOperationException("Rhino did not create the import view.");
        }

        // Document and MaterialCache are set together, and the later import steps test Document
        // for null before doing any work.
        importContext.Document = document;
        importContext.Materials = new MaterialCache(document);
        // Converts meters to model units, which is expected to be 1.0 after the adjustment above.
        // A non-positive, NaN or infinite result falls back to 1.0.
        var unitScale = RhinoMath.UnitScale(UnitSystem.Meters, document.ModelUnitSystem);
        importContext.UnitScale = unitScale > 0.0 && !double.IsNaN(unitScale) && !double.IsInfinity(unitScale)
            ? unitScale
            : 1.0;
        // Undo and redraw stay off for the whole import. Finish turns them back on, and
        // RedrawIfDue re-enables redraw only briefly.
        document.UndoRecordingEnabled = false;
        document.Views.RedrawEnabled = false;
        // Any earlier binding is released through the optional Unbind delegate before this
        // import's state is attached to the project view model.
        importContext.ImportState.Unbind?.Invoke();
        PluginFacade.StreamingState.ProjectViewModel.AttachImport(importContext.ImportState);
        logger.LogInformation("Zalsavex import started a new document.");
    }

    private void ImportElement(
        RhinoImportContext importContext,
        RhinoImportReference reference,
        ImportComponents components)
    {
        // A Level only records its id in ImportedLevelIds. Kinds not listed here do nothing.
        switch (components.Kind)
        {
            case EntityImportKind.Level:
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
        // Shell categories, rooms, title blocks and names containing "level head" are marked
        // SkipDefinition and never become blocks. Other assets only get their id recorded here,
        // because the block itself is created later from their first member mesh.
        var category = reference.Data?.Category ?? DomainRevitCategory.Unspecified;
        var skipDefinition = RhinoImportGeometry.IsShellCategory(category) ||
                             category == DomainRevitCategory.Rooms ||
                             category == DomainRevitCategory.TitleBlocks ||
                             IsIgnoredName(components.Name);
        // Set separately from the skip flag. A shell asset ends up both shell and skipped, which
        // routes its meshes to HoldShellMesh and its instances to PlaceShellInstance.
        reference.IsShellAsset = RhinoImportGeometry.IsShellCategory(category);
        if (skipDefinition)
        {
            reference.SkipDefinition = true;
            return;
        }

        importContext.ImportedAssetIds.Add(components.EntityId);
    }

    private void ImportInstance(
        RhinoImportContext importContext,
        RhinoImportReference reference,
        ImportComponents components)
    {
        // Checks run in a fixed order. If both parent and target are definable assets, the
        // target's block is nested in the parent's block. If only the target is definable, the
        // instance is placed now or queued. A skipped shell target without the instance's own mesh
        // goes to PlaceShellInstance. Otherwise an instance carrying a mesh becomes a document
        // mesh, and anything else produces nothing.
        var parent = Find(importContext, components.MemberOfId);
        var target = Find(importContext, components.InstanceEntityId);
        // Only the translation part is scaled by UnitScale; see MatrixToTransform.
        var transform = MatrixToTransform(reference.Data?.Matrix, importContext.UnitScale);
        var nestTarget = parent?.Data?.Components.IsAsset == true && !parent.SkipDefinition;
        var placeTarget = target?.Data?.Components.IsAsset == true && !target.SkipDefinition;
        if (nestTarget && placeTarget)
        {
            Nest(importContext, reference, parent!, target!, transform);
            return;
        }

        if (placeTarget)
        {
            if (target!.DefinitionIndex < 0)
            {
                // The placement is queued by entity id, and PlacePending later resolves that id
                // through HostObjects. This works because the instance is stored right after
                // ImportElement returns.
                target.PendingPlacements.Add((components.EntityId, transform));
            }
            else
            {
                PlaceInstance(importContext, reference, target, transform);
            }

            return;
        }

        if (target is { IsShellAsset: true, SkipDefinition: true } &&
            (!components.HasMesh || reference.Data?.Mesh is null))
        {
            PlaceShellInstance(importContext, reference, target, transform);
            return;
        }

        if (components.HasMesh && reference.Data?.Mesh is not null)
        {
            // A mesh carried by an instance becomes its own document geometry.
            AddDocumentMesh(importContext, reference, reference, components.EntityId);
            // Marks this instance so that ImportMesh drops any member meshes that arrive later
            // under it.
            reference.MeshConsumed = true;
        }
    }

    private void ImportMesh(
        RhinoImportContext importContext,
        RhinoImportReference reference,
        ImportComponents components)
    {
        // Decides by parent, in this order. A root parent gives a standalone document mesh. A
        // skipped shell asset holds the mesh. A definable asset adds it to the block. An instance
        // whose mesh was consumed drops it. A parent that is already a document mesh gets it
        // appended. Anything else creates a new document mesh.
        var parent = Find(importContext, components.MemberOfId);
        if (parent?.Data?.Components.IsRoot == true)
        {
            AddDocumentMesh(importContext, reference, reference, components.EntityId);
            return;
        }

        if (parent is { IsShellAsset: true, SkipDefinition: true })
        {
            HoldShellMesh(importContext, parent, reference, components);
            return;
        }

        if (parent?.Data?.Components.IsAsset == true && !parent.SkipDefinition)
        {
            AddDefinitionGeometry(importContext, parent, reference.Data?.Mesh, AttributesFor(importContext, reference, reference, components.EntityId));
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

        // With a parent and a member relation, the object is tagged with the parent's id rather
        // than the mesh's own. FindAsset supplies the IFC name and colour from the owning asset
        // where one exists.
        var taggedId = parent is not null && components.HasMember ? components.MemberOfId : components.EntityId;
        AddDocumentMesh(
            importContext,
            reference,
            FindAsset(importContext, parent) ?? reference,
            taggedId);

        if (parent is not null && parent.ObjectId == Guid.Empty)
        {
            // The parent adopts this mesh's document object so later member meshes append to it.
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
        // Skips nesting a block inside itself. This check needs a real definition id, so two
        // still-undefined assets never match here.
        if (target.DefinitionId != Guid.Empty && target.DefinitionId == parent.DefinitionId)
        {
            return;
        }

        // The three cases are as follows. If both blocks exist, the nesting happens now. If the
        // target has no definition, it is queued on the target's NestedHosts. If only the parent
        // lacks one, it is queued on the parent's PendingChildren.
        if (target.DefinitionId != Guid.Empty && parent.DefinitionIndex >= 0)
        {
            AddNestedInstance(importContext, parent, target, instance, transform);
        }
        else if (target.DefinitionId == Guid.Empty)
        {
            // Its geometry has not been read yet.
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
        // Nothing happens without a document or a mesh. The first mesh creates the block, and each
        // later mesh rebuilds it through AppendDefinitionGeometry.
        if (importContext.Document is null || mesh is null)
        {
            return;
        }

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
        var document = importContext.Document
            ?? throw new InvalidOperationException("Rhino import document is unavailable.");
        var name = BlockName(document, asset.Data?.Components);
        // The block's base point is the origin, so placements rely entirely on their transform.
        var index = document.InstanceDefinitions.Add(
            name,
            string.Empty,
            Point3d.Origin,
            new[] { geometry },
            new[] { attributes });
        // On failure DefinitionIndex stays negative, so every queue on the asset is kept for a
        // later attempt.
        if (index < 0)
        {
            logger.LogWarning("Zalsavex import did not create block {Name}.", name);
            return;
        }

        var definition = document.InstanceDefinitions[index];
        asset.DefinitionIndex = definition.Index;
        asset.DefinitionId = definition.Id;
        asset.DefinitionName = name;
        // The queues drain in this order: placements waiting on this block, then children waiting
        // to go into it, then hosts waiting to contain it.
        PlacePending(importContext, asset);
        AddPendingChildren(importContext, asset);
        AddNestedHosts(importContext, asset);
    }

    /// <summary>Places placements that arrived before the asset definition existed.</summary>
    private void PlacePending(RhinoImportContext importContext, RhinoImportReference asset)
    {
        // The loop runs over a copy, so the live list can be cleared and refilled during
        // placement. Entries whose instance is no longer in HostObjects are dropped.
        var pending = new List<(Guid EntityId, Transform Transform)>(asset.PendingPlacements);
        asset.PendingPlacements.Clear();
        foreach (var (instanceEntityId, transform) in pending)
        {
            if (importContext.HostObjects.TryGetValue(instanceEntityId, out var host) &&
                host is RhinoImportReference instance)
            {
                PlaceInstance(importContext, instance, asset, transform);
            }
        }
    }

    /// <summary>Nests children that arrived before the asset definition existed.</summary>
    private void AddPendingChildren(RhinoImportContext importContext, RhinoImportReference asset)
    {
        // The loop works on a copy for the same reason as PlacePending. Every child here already
        // had a definition when it was queued.
        var pending = new List<(RhinoImportReference Child, Transform Transform, RhinoImportReference Instance)>(asset.PendingChildren);
        asset.PendingChildren.Clear();
        foreach (var (child, transform, nestedInstance) in pending)
        {
            AddNestedInstance(importContext, asset, child, nestedInstance, transform);
        }
    }

    /// <summary>Nests this asset into hosts that arrived before its definition existed.</summary>
    private void AddNestedHosts(RhinoImportContext importContext, RhinoImportReference asset)
    {
        // The loop works on a copy, because the loop may add this asset to a parent's
        // PendingChildren.
        var pending = new List<(RhinoImportReference Parent, Transform Transform, RhinoImportReference Instance)>(asset.NestedHosts);
        asset.NestedHosts.Clear();
        foreach (var (parent, transform, instance) in pending)
        {
            // A parent without a definition keeps the pairing in its PendingChildren, which its
            // own CreateDefinition drains later.
            if (parent.DefinitionIndex >= 0)
            {
                AddNestedInstance(importContext, parent, asset, instance, transform);
            }
            else
            {
                // The parent has no definition yet. Retry once it has one.
                parent.PendingChildren.Add((asset, transform, instance));
            }
        }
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

        // ModifyGeometry replaces the whole geometry list, so the block is looked up by name and
        // its current objects are duplicated and sent again with the new item appended. The n-th
        // member mesh therefore re-sends the n-1 before it.
        var existing = document.InstanceDefinitions.Find(asset.DefinitionName);
        if (existing is null)
        {
            return;
        }

        var objects = existing.GetObjects() ?? Array.Empty<RhinoObject>();
        var geometries = new List<GeometryBase>(objects.Length + 1);
        var objectAttributes = new List<ObjectAttributes>(objects.Length + 1);
        foreach (var item in objects)
        {
            var duplicate = item.Geometry?.Duplicate();
            if (duplicate is null)
            {
                // Objects whose geometry cannot be duplicated are left out of the rebuilt list.
                continue;
            }

            geometries.Add(duplicate);
            objectAttributes.Add(item.Attributes.Duplicate());
        }

        geometries.Add(geometry);
        objectAttributes.Add(attributes);
        if (!document.InstanceDefinitions.ModifyGeometry(existing.Index, geometries, objectAttributes))
        {
            logger.LogWarning("Zalsavex import did not update block {Name}.", asset.DefinitionName);
            return;
        }

        // Renew the definition index and id by name.
        var refreshed = document.InstanceDefinitions.Find(asset.DefinitionName);
        if (refreshed is not null)
        {
            asset.DefinitionIndex = refreshed.Index;
            asset.DefinitionId = refreshed.Id;
        }
    }

    private static void AddDocumentMesh(
        RhinoImportContext importContext,
        RhinoImportReference reference,
        RhinoImportReference styleSource,
        Guid taggedId)
    {
        // ObjectId and IsDocumentMesh are set only when Rhino actually adds the mesh. The
        // reference gives the name and levels, while styleSource gives the IFC name and colour.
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

        reference.ObjectId = id;
        reference.IsDocumentMesh = true;
    }

    private static void AppendDocumentMesh(RhinoImportContext importContext, Guid objectId, Mesh? mesh)
    {
        // Nothing happens when the target object is missing or not a mesh.
        if (importContext.Document is null || mesh is null || objectId == Guid.Empty)
        {
            return;
        }

        if (importContext.Document.Objects.FindId(objectId)?.Geometry is not Mesh target)
        {
            return;
        }

        // The existing mesh and the new one are merged into a fresh mesh and its normals
        // recomputed. Replace keeps the same object id, so later members still find it.
        var combined = new Mesh();
        combined.Append(target);
        combined.Append(mesh);
        combined.Normals.ComputeNormals();
        importContext.Document.Objects.Replace(objectId, combined);
    }

    /// <summary>Builds object attributes carrying the entity id, IFC name, level and material.</summary>
    private static ObjectAttributes AttributesFor(
        RhinoImportContext importContext,
        RhinoImportReference reference,
        RhinoImportReference styleSource,
        Guid taggedId)
    {
        // The level is the first of the components' LevelIds already stored in HostObjects. The
        // material comes from the cache by base colour, falling back to DefaultBaseColor, and is
        // applied only when the index is non-negative.
        var attributes = new ObjectAttributes
        {
            Name = DisplayName(reference.Data?.Components),
        };
        if (taggedId != Guid.Empty)
        {
            attributes.SetUserString(EntityIdKey, taggedId.ToString("D"));
        }

        var ifcName = styleSource.Data?.IfcName;
        if (!string.IsNullOrWhiteSpace(ifcName))
        {
            attributes.SetUserString(IfcKey, ifcName!);
        }

        var levelId = KnownLevelId(importContext, reference.Data?.Components);
        if (levelId != Guid.Empty)
        {
            attributes.SetUserString(LevelIdKey, levelId.ToString("D"));
        }

        if (importContext.Materials is not null)
        {
            var material = importContext.Materials.GetMaterialIndex(styleSource.Data?.BaseColor ?? MaterialCache.DefaultBaseColor);
            if (material >= 0)
            {
                attributes.MaterialIndex = material;
                attributes.MaterialSource = ObjectMaterialSource.MaterialFromObject;
                attributes.ColorSource = ObjectColorSource.ColorFromMaterial;
            }
        }

        return attributes;
    }

    private static string BlockName(RhinoDoc document, ImportComponents? components)
    {
        // The name is chosen from, in order, the entity name, the entity id as 32 hex digits, or
        // "Zalsavex". It is then sanitized, cut to 180 characters, and replaced by "Zalsavex" if
        // empty.
        var raw = components is not null && !string.IsNullOrWhiteSpace(components.Name)
            ? components.Name!
            : components?.EntityId.ToString("N") ?? "Zalsavex";
        var name = Sanitize(raw);
        if (name.Length > 180)
        {
            name = name.Substring(0, 180);
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            name = "Zalsavex";
        }

        // A name already in use gets a dash and the first 8 hex digits of the entity id. For
        // example, a second "Door" becomes "Door-" followed by those 8 digits.
        return document.InstanceDefinitions.Find(name) is null
            ? name
            : name + (components is null ? string.Empty : "-" + components.EntityId.ToString("N").Substring(0, 8));
    }

    private static string Sanitize(string name)
    {
        // Control characters and the listed characters each become '_', and trimming happens both
        // before and after. For example, " a/b " becomes "a_b".
        var builder = new System.Text.StringBuilder(name.Length);
        var value = name.Trim();
        for (var i = 0; i < value.Length; i++)
        {
            var character = value[i];
            var unsafeCharacter = character < 32 ||
                                  character == '"' ||
                                  character == '*' ||
                                  character == '/' ||
                                  character == ':' ||
                                  character == '<' ||
                                  character == '>' ||
                                  character == '?' ||
                                  character == '\\' ||
                                  character == '{' ||
                                  character == '|' ||
                                  character == '}';
            builder.Append(unsafeCharacter ? '_' : character);
        }

        return builder.ToString().Trim();
    }

    private static string DisplayName(ImportComponents? components)
    {
        // Returns an empty name rather than null, so the object attributes always get a string.
        return components is not null && !string.IsNullOrWhiteSpace(components.Name)
            ? components.Name!
            : string.Empty;
    }

    private static Guid KnownLevelId(RhinoImportContext importContext, ImportComponents? components)
    {
        // A level only counts once its entity is stored in HostObjects, so levels that come later
        // in the batch are not tagged.
        if (components is null)
        {
            return Guid.Empty;
        }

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
        // An empty id never matches, and neither does a host object that is not a
        // RhinoImportReference.
        return entityId != Guid.Empty
            && importContext.HostObjects.TryGetValue(entityId, out var value)
            && value is RhinoImportReference reference
                ? reference
                : null;
    }

    /// <summary>Returns the reference that owns an asset definition for an asset or one of its geometry members.</summary>
    private static RhinoImportReference? FindAsset(RhinoImportContext importContext, RhinoImportReference? parent)
    {
        // Returns the parent itself when it is a shell, already has a block or is an asset. For an
        // instance it returns the instance's target, which may be null. Any other parent is
        // returned unchanged.
        if (parent is null)
        {
            return null;
        }

        if (parent.IsShellAsset || parent.DefinitionIndex >= 0 || parent.Data?.Components.IsAsset == true)
        {
            return parent;
        }

        var components = parent.Data?.Components;
        return components?.IsInstance == true
            ? Find(importContext, components.InstanceEntityId)
            : parent;
    }

    private static Transform MatrixToTransform(double[]? matrix, double scale)
    {
        // The 12 values are read row-major as a 3×4 affine matrix, and the bottom row keeps the
        // identity 0 0 0 1. Only the translation column is scaled: with scale 1000, a matrix[3] of
        // 2 gives M03 = 2000. A null or shorter array yields identity.
        if (matrix is null || matrix.Length < 12)
        {
            return Transform.Identity;
        }

        var transform = Transform.Identity;
        transform.M00 = matrix[0];
        transform.M01 = matrix[1];
        transform.M02 = matrix[2];
        transform.M03 = matrix[3] * scale;
        transform.M10 = matrix[4];
        transform.M11 = matrix[5];
        transform.M12 = matrix[6];
        transform.M13 = matrix[7] * scale;
        transform.M20 = matrix[8];
        transform.M21 = matrix[9];
        transform.M22 = matrix[10];
        transform.M23 = matrix[11] * scale;
        return transform;
    }

    private static bool IsIgnoredName(string? name)
    {
        // This is a case-insensitive substring test, so "Level Head Marker" also matches.
        return !string.IsNullOrWhiteSpace(name) &&
               name!.IndexOf("level head", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    private static TimeSpan ElapsedSince(long start)
    {
        // Tick difference divided by Stopwatch.Frequency gives seconds.
        return TimeSpan.FromSeconds((double)(Stopwatch.GetTimestamp() - start) / Stopwatch.Frequency);
    }

    /// <summary>Creates a shell asset definition on demand from its first held mesh.</summary>
    private void EnsureShellDefinition(RhinoImportContext importContext, RhinoImportReference asset)
    {
        // Does nothing when a block already exists, no mesh is held, or there is no document.
        if (asset.DefinitionIndex >= 0 || asset.ShellMeshes.Count == 0 || importContext.Document is null)
        {
            return;
        }

        // Pending placements are set aside during creation so that CreateDefinition's PlacePending
        // does not place them before the remaining held meshes are appended. They are restored and
        // placed afterwards, or restored unplaced if creation fails.
        var pending = new List<(Guid EntityId, Transform Transform)>(asset.PendingPlacements);
        asset.PendingPlacements.Clear();
        var (firstMesh, firstAttributes) = asset.ShellMeshes[0];
        CreateDefinition(importContext, asset, firstMesh, firstAttributes);
        if (asset.DefinitionIndex < 0)
        {
            asset.PendingPlacements.AddRange(pending);
            return;
        }

        for (var i = 1; i < asset.ShellMeshes.Count; i++)
        {
            var (mesh, attributes) = asset.ShellMeshes[i];
            AppendDefinitionGeometry(importContext.Document, asset, mesh, attributes);
        }

        asset.PendingPlacements.AddRange(pending);
        PlacePending(importContext, asset);
    }

    /// <summary>Holds a shell asset's mesh until its placement decides how it is tagged.</summary>
    private void HoldShellMesh(
        RhinoImportContext importContext,
        RhinoImportReference parent,
        RhinoImportReference reference,
        ImportComponents components)
    {
        // A copy is held because ReleaseMeshAndStoreHostObject sets Data.Mesh to null right after
        // this entity is processed.
        var mesh = reference.Data?.Mesh?.DuplicateMesh();
        if (mesh is null)
        {
            return;
        }

        // Tagged with the member's owner id when there is one, and styled from the shell asset.
        var taggedId = components.HasMember ? components.MemberOfId : components.EntityId;
        var attributes = AttributesFor(importContext, reference, parent, taggedId);

        parent.ShellMeshes.Add((mesh, attributes));
        // The mesh is always held. It only goes into a block right away once the asset already has
        // shell instances.
        if (!parent.HasShellInstances)
        {
            return;
        }

        AddDefinitionGeometry(importContext, parent, mesh, attributes);
    }

    private static void ReleaseMeshAndStoreHostObject(
        RhinoImportContext importContext,
        Guid entityId,
        RhinoImportReference reference)
    {
        // Only the geometry is dropped. The reference with its flags, ids and queues is kept in
        // HostObjects, overwriting any earlier entry for the id.
        if (reference.Data is not null)
        {
            reference.Data.Mesh = null;
        }

        // Once Rhino holds the geometry, the Mesh component is removed; all other components stay.
        var entity = reference.Entity;
        // Walks backwards so that RemoveAt does not shift entries that have not been checked yet.
        for (var i = entity.Components.Count - 1; i >= 0; i--)
        {
            if (entity.Components[i].TypeTag == Zalsavex.Plugin.Core.Transport.V2.ComponentTypeTags.Mesh)
            {
                entity.Components.RemoveAt(i);
            }
        }

        importContext.HostObjects[entityId] = reference;
    }
}
