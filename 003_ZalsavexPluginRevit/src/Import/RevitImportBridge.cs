/*
 * Imports a batch of entity requests into a Revit document and returns one reference per request,
 * in request order. ImportEntities prepares every entity's geometry first, then repeatedly raises
 * an external event whose callback runs ImportOnMainThread, which walks the requests from the last
 * index reached inside one transaction with a subtransaction per element. Each pass commits and
 * returns early once the transaction has been open for the time budget. Every processed request is
 * stored in the context's HostObjects map, which later requests use to find their parent, asset
 * definition and level. Assets become DirectShapeTypes whose geometry cascades into assets that
 * nest them, and instances are placed at once or queued until that geometry exists.
 */
namespace Zalsavex.Plugin.Revit.Import;

using System.Collections.Generic;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.ExternalEvents;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Revit.Transactions;

internal sealed class RevitImportBridge : IDesignAppBridge
{
    private const string Zalsavex3dViewName = "Zalsavex 3D view";
    /// <summary>
    /// Written into the element's comments parameter ahead of the entity id, so an element can be
    /// matched back to its entity.
    /// </summary>
    private const string CommentPrefix = "ZalsavexEntityId=";
    /// <summary>
    /// Time budget for one transaction, checked after each element; once it is reached the pass
    /// commits and ends, and ImportEntities raises a new pass for the remaining requests.
    /// </summary>
    private static readonly TimeSpan TransactionDurationLimit = TimeSpan.FromMilliseconds(500d);
    private readonly RevitShapeBuilder shapeBuilder;
    /// <summary>
    /// Every import pass is queued through this event, so ImportOnMainThread runs inside the
    /// event's callback rather than on the caller of ImportEntities.
    /// </summary>
    private readonly AsyncActionExternalEvent importExternalEvent = new();

    public RevitImportBridge(RevitShapeBuilder shapeBuilder)
    {
        this.shapeBuilder = shapeBuilder.ThrowIfNull(nameof(shapeBuilder));
    }

    public Guid GetDocumentId() => Guid.Empty;

    public IEnumerable<DesignAppEntityReference> GetEntities() => Enumerable.Empty<DesignAppEntityReference>();

    /// <summary>
    /// The returned array is index-aligned with requests; an entry stays null when its entity could
    /// not be prepared.
    /// </summary>
    public async Task<IReadOnlyList<DesignAppEntityReference>> ImportEntities(
        IReadOnlyList<EntityImportRequest> requests,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // Both arrays share the index of requests, and the main-thread passes fill references by
        // the same index.
        var prepared = new RevitImportPrepared[requests.Count];
        var references = new DesignAppEntityReference[requests.Count];
        for (var i = 0; i < requests.Count; i++)
        {
            try
            {
                // If preparation throws, prepared[i] stays null, so ImportOnMainThread skips that
                // request and its reference remains null.
                var item = RevitImportGeometry.Prepare(requests[i].Entity);
                if (item.Mesh is not null)
                {
                    // The raw mesh is turned into the planar-face form with the entity's matrix,
                    // and the raw copy is dropped so only the prepared form is kept.
                    item.PreparedMesh = PlanarFacePreparer.Prepare(item.Mesh, item.Matrix);
                    item.Mesh = null;
                }

                prepared[i] = item;
            }
            catch (Exception)
            {
                references[i] = null;
            }
        }

        // next is the first request not yet handled; each pass returns the index it reached, and
        // the loop ends when that equals requests.Count.
        var next = 0;
        while (next < requests.Count)
        {
            cancellationToken.ThrowIfCancellationRequested();

            Exception exception = null;
            // Starts at next so that, should the callback leave it unchanged, the following loop
            // round retries the same index after checking cancellation.
            var importedNext = next;
            await this.importExternalEvent.RaiseAsync(() =>
            {
                try
                {
                    importedNext = this.ImportOnMainThread(requests, prepared, references, next);
                }
                catch (Exception ex)
                {
                    // Exceptions are caught inside the callback and rethrown below, after the
                    // await, on the caller's side.
                    exception = ex;
                }
            },
                cancellationToken,
                false).ConfigureAwait(false);
            if (exception is not null) throw exception;

            next = importedNext;
            // Yields before raising the next pass when requests remain.
            if (next < requests.Count) await Task.Yield();
        }

        return references;
    }

    /// <summary>
    /// The context is read from the first request only; an empty list or a first request without a
    /// Revit context throws.
    /// </summary>
    private static RevitImportContext RevitContextOf(IReadOnlyList<EntityImportRequest> requests)
    {
        if (requests.Count > 0 && requests[0].Context is RevitImportContext context) return context;

        throw new InvalidOperationException("Revit import context is unavailable.");
    }

    private int ImportOnMainThread(
        IReadOnlyList<EntityImportRequest> requests,
        RevitImportPrepared[] prepared,
        DesignAppEntityReference[] references,
        int start)
    {
        if (requests.Count == 0) return start;

        var importContext = RevitContextOf(requests);
        Transaction transaction = null;
        var transactionStart = 0L;
        var index = start;
        try
        {
            while (index < requests.Count)
            {
                if (prepared[index] is null)
                {
                    index++;
                    continue;
                }

                var request = requests[index];
                var item = prepared[index];
                var entityId = request.Key.EntityId;
                // An entity already in HostObjects, from earlier in this batch or an earlier call,
                // reuses its stored reference and is not imported again.
                if (importContext.HostObjects.TryGetValue(entityId, out var existing)
                    && existing is RevitImportReference existingReference)
                {
                    references[index++] = existingReference;
                    continue;
                }

                var reference = new RevitImportReference(request.Entity) { Data = item };
                var components = item.Components;
                // Root entities create no element; a root of the host model first makes sure a
                // document exists, and the root is still stored so its children can recognise a
                // root parent.
                if (components.IsRoot)
                {
                    if (request.ModelId == importContext.HostModelId) EnsureDocument(importContext);
                    ReleaseMeshAndStoreHostObject(importContext, entityId, reference);
                    references[index++] = reference;
                    continue;
                }

                // With no document yet, the request is recorded without creating anything, so
                // later lookups by entity id still find it.
                if (importContext.Document is null)
                {
                    ReleaseMeshAndStoreHostObject(importContext, entityId, reference);
                    references[index++] = reference;
                    continue;
                }

                // The transaction is opened lazily, by the first request that needs one, and that
                // moment starts the time budget; later requests in the pass share it.
                transaction ??= StartTransaction(importContext, out transactionStart);
                // Each element gets its own subtransaction, so a failing element rolls back only
                // its own changes and the loop carries on with the next request.
                using var sub = new SubTransaction(importContext.Document);
                sub.Start();
                try
                {
                    this.ImportElement(importContext, reference, components);
                    sub.Commit();
                }
                catch (Exception)
                {
                    // Rolls back only if the subtransaction is still started, since the exception
                    // may come after its status has changed.
                    if (sub.GetStatus() == TransactionStatus.Started)
                    {
                        sub.RollBack();
                    }
                }

                ReleaseMeshAndStoreHostObject(importContext, entityId, reference);
                references[index++] = reference;
                // Example: if the transaction started 520 ms ago, it is committed and the loop
                // breaks with index already past this request, so the next pass starts at the
                // following one.
                if (ElapsedSince(transactionStart) >= TransactionDurationLimit)
                {
                    transaction.Commit();
                    transaction.Dispose();
                    transaction = null;
                    break;
                }
            }
        }
        finally
        {
            // Also runs when an exception leaves the loop, so the work done so far in this pass is
            // committed rather than discarded.
            if (transaction is not null)
            {
                transaction.Commit();
                transaction.Dispose();
            }
        }

        return index;
    }

    /// <summary>
    /// Throws when the context has no document; the start timestamp is taken after Start so the
    /// budget covers only time inside the transaction.
    /// </summary>
    private static Transaction StartTransaction(RevitImportContext importContext, out long start)
    {
        var transaction = new Transaction(importContext.Document ?? throw new InvalidOperationException("Import document is unavailable."), "Zalsavex import");
        transaction.Start();
        start = Stopwatch.GetTimestamp();
        return transaction;
    }

    /// <summary>
    /// Converts the tick difference to seconds; for example, with a frequency of 10,000,000 ticks
    /// per second, a difference of 5,000,000 ticks gives 0.5 s, exactly the budget.
    /// </summary>
    private static TimeSpan ElapsedSince(long start) =>
        TimeSpan.FromSeconds((double)(Stopwatch.GetTimestamp() - start) / Stopwatch.Frequency);

    /// <summary>
    /// Dispatches on the entity kind; any other kind creates nothing, but the caller still stores
    /// the reference.
    /// </summary>
    private void ImportElement(RevitImportContext importContext, RevitImportReference reference, ImportComponents components)
    {
        switch (components.Kind)
        {
            case EntityImportKind.Level:
                ImportLevel(importContext, reference, components);
                break;
            case EntityImportKind.Asset:
                ImportAsset(importContext, reference, components);
                break;
            case EntityImportKind.Instance:
                this.ImportInstance(importContext, reference, components);
                break;
            case EntityImportKind.Mesh:
                this.ImportMesh(importContext, reference, components);
                break;
        }
    }

    /// <summary>
    /// Creates an imperial project, attaches the import state, adds the 3D view, saves it to a
    /// temporary file and opens that file as the active document. The opened document may be a
    /// different object from the one created, so the import state is attached again to the opened
    /// one, and the material cache is always built for the opened document.
    /// </summary>
    private static void EnsureDocument(RevitImportContext importContext)
    {
        if (importContext.Document is not null) return;

        var app = RevitContext.UiApplication.Application;
        var document = app.NewProjectDocument(UnitSystem.Imperial);
        importContext.ImportState.Unbind?.Invoke();
        AttachImport(importContext, document);
        CreateZalsavex3dView(document);

        var folder = Path.Combine(Path.GetTempPath(), "ZalsavexImport");
        Directory.CreateDirectory(folder);
        // The file name is the host model id in N format, a dash and the UTC time as HHmmss, so
        // two saves within the same second reuse one path and the second overwrites the first.
        var path = Path.Combine(folder, importContext.HostModelId.ToString("N") + "-" + DateTime.UtcNow.ToString("HHmmss") + ".rvt");
        document.SaveAs(path, new SaveAsOptions { OverwriteExistingFile = true });
        var uiDocument = RevitContext.UiApplication.OpenAndActivateDocument(path);
        importContext.Document = uiDocument.Document;
        importContext.Materials = new MaterialCache(importContext.Document);
        if (importContext.Document != document)
        {
            importContext.ImportState.Unbind?.Invoke();
            AttachImport(importContext, importContext.Document);
        }
    }

    /// <summary>
    /// Uses the first 3D view family type found; with none, no view is made. The view is created in
    /// its own transaction and set as the starting view.
    /// </summary>
    private static void CreateZalsavex3dView(Document document)
    {
        var viewType = new FilteredElementCollector(document)
            .OfClass(typeof(ViewFamilyType))
            .Cast<ViewFamilyType>()
            .FirstOrDefault(type => type.ViewFamily == ViewFamily.ThreeDimensional);

        if (viewType is null) return;

        var viewTypeId = viewType.Id;
        var transactionService = PluginFacade.GetService<RevitTransactionsService>();
        transactionService.ExecuteInTransaction(() =>
        {
            var view = View3D.CreateIsometric(document, viewTypeId);
            view.Name = Zalsavex3dViewName;
            view.DisplayStyle = DisplayStyle.Shading;
            StartingViewSettings.GetStartingViewSettings(document).ViewId = view.Id;
        }, document, Zalsavex3dViewName);
    }

    /// <summary>
    /// Only documents that already have state in the manager get the import attached; any other
    /// document is skipped without error.
    /// </summary>
    private static void AttachImport(RevitImportContext importContext, Document createdDocument)
    {
        var state = PluginFacade.GetService<DocumentStateManager>();
        if (!state.HasState(createdDocument)) return;

        state[createdDocument].NoodleProjectViewModel.AttachImport(importContext.ImportState);
    }

    /// <summary>
    /// The elevation comes from the prepared data, and the name is applied only when it is not
    /// blank; TrySetLevel later finds this level through the reference's Element.
    /// </summary>
    private static void ImportLevel(RevitImportContext importContext, RevitImportReference reference, ImportComponents components)
    {
        if (importContext.Document is null) return;

        var elevation = reference.Data.ElevationFeet;
        var level = Level.Create(importContext.Document, elevation);
        if (!string.IsNullOrWhiteSpace(components.Name)) level.Name = components.Name;
        reference.Element = level;
        SetCommentParameter(level, components.EntityId);
        importContext.ImportedLevelIds.Add(components.EntityId);
    }

    private static void ImportAsset(RevitImportContext importContext, RevitImportReference reference, ImportComponents components)
    {
        if (importContext.Document is null) return;

        var category = reference.Data.Category;
        // Shell categories, rooms, title blocks and names containing "level head" get no
        // DirectShapeType here; only the category and the shell flag are recorded, and the shell
        // flag later routes meshes to HoldShellMesh and instances to PlaceShellInstance.
        if (RevitImportGeometry.IsShellCategory(category)
            || category == DomainRevitCategory.Rooms
            || category == DomainRevitCategory.TitleBlocks
            || IsIgnoredName(components.Name))
        {
            reference.IsShellAsset = RevitImportGeometry.IsShellCategory(category);
            reference.CategoryId = CategoryIdFor(importContext, category);
            return;
        }

        var categoryId = CategoryIdFor(importContext, category);
        // A blank name falls back to the entity id in N format.
        var shapeName = string.IsNullOrWhiteSpace(components.Name) ? (components.EntityId.ToString("N")) : components.Name ?? UIStrings.Untitled;
        var shapeType = DirectShapeType.Create(importContext.Document, shapeName, categoryId);
        // The definition name is the entity id in N format; PlaceInstance passes it to
        // CreateElementInstance to place this type.
        var definitionName = components.EntityId.ToString("N");
        DirectShapeLibrary.GetDirectShapeLibrary(importContext.Document).AddDefinitionType(definitionName, shapeType.Id);
        reference.ShapeType = shapeType;
        reference.CategoryId = categoryId;
        reference.DefinitionName = definitionName;
        reference.Element = shapeType;
        importContext.ImportedAssetIds.Add(components.EntityId);
        SetCommentParameter(shapeType, components.EntityId);
    }

    /// <summary>
    /// The branches are tried in order: nesting into a parent asset, placing a definition that has
    /// a type, placing a shell instance, and finally building the instance's own mesh as a
    /// standalone shape.
    /// </summary>
    private void ImportInstance(RevitImportContext importContext, RevitImportReference reference, ImportComponents components)
    {
        var parent = Find(importContext, components.MemberOfId);
        var definition = Find(importContext, components.InstanceEntityId);
        // When both the parent and the definition are typed assets, no element is placed; the
        // definition's geometry is instead copied, transformed, into the parent's type, and later
        // geometry cascades the same way.
        if (parent?.ShapeType is not null && definition?.ShapeType is not null && definition.DefinitionName is not null && definition.CategoryId != null)
        {
            NestInto(importContext, definition, parent, this.MatrixToTransform(reference.Data.Matrix));
            return;
        }

        if (definition?.ShapeType is not null && definition.DefinitionName is not null && definition.CategoryId != null)
        {
            var transform = this.MatrixToTransform(reference.Data.Matrix);
            // A definition without type geometry yet queues the placement; CommitTypeGeometry
            // places it when the first geometry arrives.
            if (!definition.HasTypeGeometry)
            {
                definition.PendingPlacements.Add((components.EntityId, transform));
                return;
            }

            PlaceInstance(importContext, reference, definition, transform);
            return;
        }

        // A shell definition that has no type yet, used by an instance with no mesh of its own.
        if (definition is { IsShellAsset: true, ShapeType: null } && reference.Data?.PreparedMesh is null)
        {
            this.PlaceShellInstance(importContext, reference, definition);
            return;
        }

        if (components.HasMesh)
        {
            this.CreateProjectShape(importContext, reference, definition, components.EntityId);
            // Marks the instance so later meshes that are members of it are dropped instead of
            // being appended.
            reference.MeshConsumed = true;
        }
    }

    /// <summary>
    /// Routes a mesh by its parent: a root parent, a shell asset still collecting meshes, a typed
    /// asset, an instance that already built its own shape, an existing DirectShape, or else a new
    /// shape.
    /// </summary>
    private void ImportMesh(RevitImportContext importContext, RevitImportReference reference, ImportComponents components)
    {
        var parent = Find(importContext, components.MemberOfId);
        // Under a root the mesh becomes its own shape, using itself as the asset for category and
        // name.
        if (parent?.Data?.Components.IsRoot == true)
        {
            this.CreateProjectShape(importContext, reference, reference, components.EntityId);
            return;
        }

        if (parent is { IsShellAsset: true, ShapeType: null })
        {
            HoldShellMesh(importContext, parent, reference);
            return;
        }

        if (parent?.ShapeType is not null)
        {
            AddTypeGeometry(importContext, parent, reference);
            return;
        }

        if (parent?.MeshConsumed == true) return;

        if (parent?.Element is DirectShape shape)
        {
            this.AppendProjectShape(importContext, shape, reference);
            return;
        }

        // Example: for two meshes under the same parent, the first creates a shape tagged with the
        // parent's id and stores it as the parent's Element, so the second takes the DirectShape
        // branch above and is appended.
        var taggedId = parent is not null && components.HasMember ? components.MemberOfId : components.EntityId;
        this.CreateProjectShape(importContext, reference, FindAsset(importContext, parent), taggedId);
        if (parent is not null)
        {
            parent.Element = reference.Element;
        }
    }

    /// <summary>
    /// Builds the mesh around a zero origin, because type geometry is positioned later by each
    /// instance's transform.
    /// </summary>
    private void AddTypeGeometry(RevitImportContext importContext, RevitImportReference asset, RevitImportReference mesh)
    {
        if (importContext.Document is null || asset.ShapeType is null) return;
        if (!this.TryBuildLocal(importContext, mesh.Data, out var geometry) || geometry is null) return;

        CommitTypeGeometry(importContext, asset, geometry);
    }

    /// <summary>
    /// Records the parent and transform so geometry committed to target later also reaches the
    /// parent, then copies the geometry target already has.
    /// </summary>
    private static void NestInto(RevitImportContext importContext, RevitImportReference target, RevitImportReference parent, Transform transform)
    {
        target.NestedHosts.Add((parent, transform));
        foreach (var child in target.TypeGeometry.ToArray())
        {
            var transformed = TransformGeometry(child, transform);
            if (transformed.Count > 0)
            {
                CommitTypeGeometry(importContext, parent, transformed);
            }
        }
    }


    private static void CommitTypeGeometry(
        RevitImportContext importContext,
        RevitImportReference asset,
        IList<GeometryObject> geometry)
    {
        CommitTypeGeometry(importContext, asset, geometry, []);
    }

    /// <summary>
    /// The stack holds the assets being committed along the current cascade path; an asset already
    /// on it returns at once, so nesting cycles cannot recurse forever.
    /// </summary>
    private static void CommitTypeGeometry(
        RevitImportContext importContext,
        RevitImportReference asset,
        IList<GeometryObject> geometry,
        HashSet<RevitImportReference> stack)
    {
        if (asset.ShapeType is null || geometry.Count == 0 || !stack.Add(asset))
        {
            return;
        }

        // Transformed copies for all nesting hosts are made first and committed only after this
        // asset's own shape is updated.
        var cascade = new List<(RevitImportReference Parent, List<GeometryObject> Geometry)>();
        foreach (var (parent, transform) in asset.NestedHosts.ToArray())
        {
            if (stack.Contains(parent)) continue;
            var transformed = TransformGeometry(geometry, transform);
            if (transformed.Count > 0) cascade.Add((parent, transformed));
        }

        asset.TypeGeometry.Add(geometry);
        // The first geometry sets the shape and flushes queued placements; any later geometry is
        // appended.
        if (!asset.HasTypeGeometry)
        {
            asset.ShapeType.SetShape(geometry);
            asset.HasTypeGeometry = true;
            foreach (var (entityId, transform) in asset.PendingPlacements.ToArray())
            {
                // Queued entity ids not found in HostObjects are skipped and then dropped when the
                // list is cleared.
                if (!importContext.HostObjects.TryGetValue(entityId, out var pending)
                    || pending is not RevitImportReference instance)
                {
                    continue;
                }

                PlaceInstance(importContext, instance, asset, transform);
            }

            asset.PendingPlacements.Clear();
        }
        else
        {
            asset.ShapeType.AppendShape(geometry);
        }

        foreach (var (parent, child) in cascade)
        {
            CommitTypeGeometry(importContext, parent, child, stack);
        }

        // Removed again after the cascade, so the same asset reached through a different path is
        // not mistaken for a cycle.
        stack.Remove(asset);
    }

    /// <summary>
    /// Only solids with faces and meshes with triangles are copied; any other object is dropped,
    /// and an empty result makes callers skip the commit.
    /// </summary>
    private static List<GeometryObject> TransformGeometry(IList<GeometryObject> geometry, Transform transform)
    {
        var result = new List<GeometryObject>();
        foreach (var obj in geometry)
        {
            if (obj is Solid solid && solid.Faces.Size > 0)
            {
                var transformed = SolidUtils.CreateTransformed(solid, transform);
                if (transformed.Faces.Size > 0)
                {
                    result.Add(transformed);
                }
            }
            else if (obj is Mesh mesh && mesh.NumTriangles > 0)
            {
                result.AddRange(TransformMesh(mesh, transform));
            }
        }

        return result;
    }

    /// <summary>
    /// Rebuilds the mesh triangle by triangle at transformed positions through the builder, which
    /// may yield a solid or, falling back, a mesh; a mesh with no triangles returns an empty list
    /// before the face set is closed.
    /// </summary>
    private static List<GeometryObject> TransformMesh(Mesh mesh, Transform transform)
    {
        var builder = new TessellatedShapeBuilder
        {
            Target = TessellatedShapeBuilderTarget.AnyGeometry,
            Fallback = TessellatedShapeBuilderFallback.Mesh
        };
        builder.OpenConnectedFaceSet(false);
        var count = 0;
        for (var index = 0; index < mesh.NumTriangles; index++)
        {
            var triangle = mesh.get_Triangle(index);
            var vertices = new List<XYZ>
            {
                transform.OfPoint(triangle.get_Vertex(0)),
                transform.OfPoint(triangle.get_Vertex(1)),
                transform.OfPoint(triangle.get_Vertex(2))
            };
            builder.AddFace(new TessellatedFace(vertices, ElementId.InvalidElementId));
            count++;
        }

        if (count == 0)
        {
            return [];
        }

        builder.CloseConnectedFaceSet();
        builder.Build();
        var result = builder.GetBuildResult();
        builder.Clear();
        if (result.Outcome != TessellatedShapeBuilderOutcome.Nothing)
        {
            return result.GetGeometricalObjects().ToList();
        }

        return [];
    }

    /// <summary>
    /// Does nothing unless the document, shape type, category and definition name are all present.
    /// </summary>
    private static void PlaceInstance(RevitImportContext importContext, RevitImportReference reference, RevitImportReference asset, Transform transform)
    {
        if (importContext.Document is null || asset.ShapeType is null || asset.CategoryId == null || asset.DefinitionName is null) return;

        var shape = DirectShape.CreateElementInstance(importContext.Document, asset.ShapeType.Id, asset.CategoryId, asset.DefinitionName, transform);
        reference.Element = shape;
        SetCommentParameter(shape, reference.Data.Components.EntityId);
        TrySetLevel(importContext, shape, reference.Data.Components);
    }

    /// <summary>
    /// Builds the geometry relative to the prepared mesh's origin, then moves the new element by
    /// that offset. The category comes from the asset's category id, otherwise from its data
    /// category, and defaults to generic models.
    /// </summary>
    private void CreateProjectShape(RevitImportContext importContext, RevitImportReference reference, RevitImportReference asset, Guid taggedId)
    {
        if (importContext.Document is null)
        {
            return;
        }

        if (!TryBuildWorld(importContext, reference.Data, out var geometry, out var offset))
        {
            return;
        }

        var categoryId = asset?.CategoryId ?? CategoryIdFor(importContext, asset?.Data?.Category ?? DomainRevitCategory.GenericModels);
        var shape = DirectShape.CreateElement(importContext.Document, categoryId);
        shape.SetShape(geometry);
        // A near-zero offset skips the move.
        if (offset.GetLength() > 1e-9)
        {
            ElementTransformUtils.MoveElement(importContext.Document, shape.Id, offset);
        }

        var name = asset?.Data?.Components.Name ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(name)) shape.SetName(name);

        TrySetIfc(shape, asset?.Data?.IfcName ?? string.Empty);

        reference.Element = shape;
        SetCommentParameter(shape, taggedId);
        TrySetLevel(importContext, shape, reference.Data.Components);
    }

    /// <summary>
    /// The geometry is translated by its offset before appending, because AppendShape adds it as
    /// given with no separate move.
    /// </summary>
    private void AppendProjectShape(RevitImportContext importContext, DirectShape shape, RevitImportReference mesh)
    {
        if (!TryBuildWorld(importContext, mesh.Data, out var geometry, out var offset)) return;

        if (offset.GetLength() > 1e-9)
        {
            geometry = TransformGeometry(geometry, Transform.CreateTranslation(offset));
        }

        shape.AppendShape(geometry);
    }

    /// <summary>
    /// Consumes the prepared mesh by clearing it from the data, so a mesh is built at most once;
    /// returns false when the document, materials, data or mesh is missing or released, or when the
    /// build gives no objects.
    /// </summary>
    private bool TryBuildLocal(RevitImportContext importContext, RevitImportPrepared data, out IList<GeometryObject> geometry)
    {
        geometry = null;
        var prepared = data?.PreparedMesh;
        if (importContext.Document is null || importContext.Materials is null || data is null || prepared is null || prepared.IsReleased) return false;

        var materialId = importContext.Materials.GetMaterialId(data.Style);
        var result = this.shapeBuilder.BuildFromPrepared(prepared, materialId, XYZ.Zero, null);
        data.PreparedMesh = null;
        geometry = result?.GetGeometricalObjects();
        return geometry is { Count: > 0 };
    }

    /// <summary>
    /// Same as TryBuildLocal except that the prepared mesh's origin is passed as the build offset
    /// and returned to the caller.
    /// </summary>
    private bool TryBuildWorld(
        RevitImportContext importContext,
        RevitImportPrepared data,
        out IList<GeometryObject> geometry,
        out XYZ offset)
    {
        geometry = null;
        offset = XYZ.Zero;
        var prepared = data?.PreparedMesh;
        if (importContext.Document is null || importContext.Materials is null || data is null || prepared is null || prepared.IsReleased) return false;

        var materialId = importContext.Materials.GetMaterialId(data.Style);
        offset = new XYZ(prepared.OriginX, prepared.OriginY, prepared.OriginZ);
        var result = this.shapeBuilder.BuildFromPrepared(prepared, materialId, offset, null);
        data.PreparedMesh = null;
        geometry = result?.GetGeometricalObjects();
        return geometry is { Count: > 0 };
    }

    /// <summary>
    /// Without a document, or when the mapped category is not valid for a DirectShape, generic
    /// models is used.
    /// </summary>
    private static ElementId CategoryIdFor(RevitImportContext importContext, DomainRevitCategory category)
    {
        if (importContext.Document is null) return new ElementId(BuiltInCategory.OST_GenericModel);

        var id = new ElementId(category switch
        {
            DomainRevitCategory.Walls => BuiltInCategory.OST_Walls,
            DomainRevitCategory.Floors => BuiltInCategory.OST_Floors,
            DomainRevitCategory.Roofs => BuiltInCategory.OST_Roofs,
            DomainRevitCategory.Ceilings => BuiltInCategory.OST_Ceilings,
            DomainRevitCategory.Doors => BuiltInCategory.OST_Doors,
            DomainRevitCategory.Windows => BuiltInCategory.OST_Windows,
            DomainRevitCategory.Furniture => BuiltInCategory.OST_Furniture,
            DomainRevitCategory.GenericModels => BuiltInCategory.OST_GenericModel,
            _ => BuiltInCategory.OST_GenericModel
        });
        return DirectShape.IsValidCategoryId(id, importContext.Document) ? id : new ElementId(BuiltInCategory.OST_GenericModel);
    }

    /// <summary>
    /// Guid.Empty means no link, so it returns null; a stored value of any other type also gives
    /// null.
    /// </summary>
    private static RevitImportReference Find(RevitImportContext importContext, Guid entityId)
    {
        if (entityId == Guid.Empty) return null;

        return importContext.HostObjects.TryGetValue(entityId, out var value) ? value as RevitImportReference : null;
    }

    /// <summary>
    /// For a parent that is an instance, resolves to its definition; a shell or typed asset, or any
    /// non-instance parent, is returned as is.
    /// </summary>
    private static RevitImportReference FindAsset(RevitImportContext importContext, RevitImportReference parent)
    {
        if (parent is null) return null;

        if (parent.IsShellAsset || parent.ShapeType is not null) return parent;

        var components = parent.Data?.Components ?? ImportComponents.Parse(parent.Entity);
        if (!components.IsInstance) return parent;

        return Find(importContext, components.InstanceEntityId);
    }

    /// <summary>
    /// ElementTypes use the type comments parameter and other elements the instance one; a missing
    /// or read-only parameter is skipped, and any failure is swallowed.
    /// </summary>
    private static void SetCommentParameter(Element element, Guid zalsavexEntityId)
    {
        if (element is null || zalsavexEntityId == Guid.Empty) return;

        try
        {
            var parameter = element.get_Parameter(element is ElementType ? BuiltInParameter.ALL_MODEL_TYPE_COMMENTS : BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS);
            if (parameter is null || parameter.IsReadOnly) return;
            parameter.Set(CommentPrefix + zalsavexEntityId.ToString("D"));
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Uses the first listed level whose reference holds a Level and stops there, even if the
    /// element has no writable level parameter.
    /// </summary>
    private static void TrySetLevel(RevitImportContext importContext, Element element, ImportComponents components)
    {
        foreach (var levelId in components.LevelIds)
        {
            if (Find(importContext, levelId)?.Element is not Level level) continue;

            var parameter = element.get_Parameter(BuiltInParameter.LEVEL_PARAM) ?? element.get_Parameter(BuiltInParameter.INSTANCE_SCHEDULE_ONLY_LEVEL_PARAM);
            if (parameter is not null && !parameter.IsReadOnly) parameter.Set(level.Id);
            break;
        }
    }

    /// <summary>
    /// Writes only when the value is not blank and the parameter exists, is writable and stores a
    /// string.
    /// </summary>
    private static void TrySetIfc(Element element, string ifc)
    {
        if (string.IsNullOrWhiteSpace(ifc)) return;

        var parameter = element.get_Parameter(BuiltInParameter.IFC_EXPORT_ELEMENT_AS);
        if (parameter is not null && !parameter.IsReadOnly && parameter.StorageType == StorageType.String)
        {
            parameter.Set(ifc);
        }
    }

    /// <summary>
    /// Reads a row-major 4x4 matrix: the basis vectors are its columns and the translation sits at
    /// indexes 3, 7 and 11. Example: a value of 2 at index 3 gives an origin of 2 * MetersToFeet on
    /// X; the basis is not scaled.
    /// </summary>
    private Transform MatrixToTransform(double[] matrix)
    {
        var result = Transform.Identity;
        result.BasisX = new XYZ(matrix[0], matrix[4], matrix[8]);
        result.BasisY = new XYZ(matrix[1], matrix[5], matrix[9]);
        result.BasisZ = new XYZ(matrix[2], matrix[6], matrix[10]);
        result.Origin = new XYZ(matrix[3], matrix[7], matrix[11]) * RevitImportGeometry.MetersToFeet;
        return result;
    }

    /// <summary>
    /// Case-insensitive substring test, so "North Level Head" matches.
    /// </summary>
    private static bool IsIgnoredName(string name) => !string.IsNullOrWhiteSpace(name) && name.IndexOf("level head", StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// Flags the target so meshes held later build its type, builds the type now if meshes are
    /// already held, then places this instance or queues it.
    /// </summary>
    private void PlaceShellInstance(RevitImportContext importContext, RevitImportReference reference, RevitImportReference target)
    {
        target.HasShellInstances = true;
        if (target.ShapeType is null && target.ShellMeshes.Count > 0)
        {
            EnsureShellType(importContext, target);
        }

        var transform = this.MatrixToTransform(reference.Data.Matrix);
        if (target.ShapeType is not null && target.HasTypeGeometry)
        {
            PlaceInstance(importContext, reference, target, transform);
            return;
        }

        target.PendingPlacements.Add((reference.Data.Components.EntityId, transform));
    }

    /// <summary>
    /// Creates the shell asset's type from its held meshes, then places the queued instances.
    /// </summary>
    private void EnsureShellType(RevitImportContext importContext, RevitImportReference asset)
    {
        if (importContext.Document is null || asset.ShapeType is not null || asset.CategoryId == null
            || asset.ShellMeshes.Count == 0)
        {
            return;
        }

        var components = asset.Data?.Components;
        var shapeName = string.IsNullOrWhiteSpace(components?.Name)
            ? components?.EntityId.ToString("N") ?? UIStrings.Untitled
            : components.Name;
        var shapeType = DirectShapeType.Create(importContext.Document, shapeName, asset.CategoryId);
        var definitionName = components?.EntityId.ToString("N") ?? shapeName;
        DirectShapeLibrary.GetDirectShapeLibrary(importContext.Document).AddDefinitionType(definitionName, shapeType.Id);
        asset.ShapeType = shapeType;
        asset.DefinitionName = definitionName;
        asset.Element = shapeType;
        if (components is not null)
        {
            importContext.ImportedAssetIds.Add(components.EntityId);
            SetCommentParameter(shapeType, components.EntityId);
        }

        // Queued placements are moved out before committing, so CommitTypeGeometry finds none to
        // flush and every instance is placed only after all held meshes are in the type.
        var pendingPlacements = new List<(Guid EntityId, Transform Transform)>(asset.PendingPlacements);
        asset.PendingPlacements.Clear();

        foreach (var (host, mesh) in asset.ShellMeshes)
        {
            // Each held mesh is put back on its data so TryBuildLocal can consume it.
            host.PreparedMesh = mesh;
            if (!this.TryBuildLocal(importContext, host, out var geometry) || geometry is null)
            {
                continue;
            }

            CommitTypeGeometry(importContext, asset, geometry);
        }

        asset.ShellMeshes.Clear();
        foreach (var (entityId, transform) in pendingPlacements)
        {
            if (!importContext.HostObjects.TryGetValue(entityId, out var pending)
                || pending is not RevitImportReference instance) continue;

            PlaceInstance(importContext, instance, asset, transform);
        }
    }

    /// <summary>
    /// Holds a mesh for a shell asset until an instance of that asset exists.
    /// </summary>
    private void HoldShellMesh(RevitImportContext importContext, RevitImportReference parent, RevitImportReference reference)
    {
        var data = reference.Data;
        var prepared = data?.PreparedMesh;
        if (data is null || prepared is null || prepared.IsReleased)
        {
            return;
        }

        // Detaching the mesh keeps ReleaseMeshAndStoreHostObject, which runs right after, from
        // releasing it.
        data.PreparedMesh = null;
        parent.ShellMeshes.Add((data, prepared));

        // Without any instance yet the mesh just waits; otherwise the type is built at once.
        if (!parent.HasShellInstances)
        {
            return;
        }

        this.EnsureShellType(importContext, parent);
    }

    /// <summary>
    /// Releases any prepared mesh not consumed, removes the entity's mesh components and stores the
    /// reference, replacing any entry with the same id.
    /// </summary>
    private static void ReleaseMeshAndStoreHostObject(RevitImportContext importContext, Guid entityId, RevitImportReference reference)
    {
        if (reference.Data is not null)
        {
            reference.Data.Mesh = null;
            reference.Data.PreparedMesh?.Release();
            reference.Data.PreparedMesh = null;
        }

        var entity = reference.Entity;
        // Iterates backwards so each removal does not shift components that have not been checked
        // yet.
        for (var i = entity.Components.Count - 1; i >= 0; i--)
        {
            if (entity.Components[i].TypeTag == ComponentTypeTags.Mesh) entity.Components.RemoveAt(i);
        }

        importContext.HostObjects[entityId] = reference;
    }
}
