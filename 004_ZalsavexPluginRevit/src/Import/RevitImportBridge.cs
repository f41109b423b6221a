/*
 * Imports a batch of entity requests into a Revit project as levels, DirectShape types, placed
 * type instances and free-standing DirectShapes. ImportEntities prepares every request's geometry
 * off the Revit thread first. It then keeps raising one external event whose callback,
 * ImportOnMainThread, works through the remaining requests inside one transaction until 500 ms
 * have passed, and reports where it stopped. Each processed entity is stored as a
 * RevitImportReference in the shared RevitImportContext.HostObjects map, where later requests look
 * up their parent, asset type and levels. Geometry and the instances needing it may arrive in
 * either order, so references carry queued placements, held shell meshes and nested-host links
 * that are replayed later.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Controls;
using System.Windows.Media;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Revit.ExternalEvents;
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.Revit.Managers;
using Zalsavex.Plugin.Resources;
using Zalsavex.Plugin.Revit.Transactions;
using Zalsavex.Plugin.Revit.ViewModels.Modules;

namespace Zalsavex.Plugin.Revit.Import;

/// <summary>
/// Keeps no per-import state of its own apart from the reused external event; everything that must
/// survive between batches lives in the RevitImportContext carried by the first request.
/// </summary>
internal sealed class RevitImportBridge : IDesignAppBridge
{
    /// <summary>
    /// Used both as the name of the isometric view created in a new import document and as the name
    /// of the transaction that creates it.
    /// </summary>
    private const string Zalsavex3dViewName = "Zalsavex 3D view";
    /// <summary>
    /// Prefixes the entity GUID written into comment parameters, giving values of the form
    /// ZalsavexEntityId= followed by the 36-character hyphenated GUID.
    /// </summary>
    private const string CommentPrefix = "ZalsavexEntityId=";

    private readonly RevitShapeBuilder shapeBuilder;
    /// <summary>
    /// A single external event instance is reused for every batch that ImportEntities raises.
    /// </summary>
    private readonly AsyncActionExternalEvent importExternalEvent = new();

    public RevitImportBridge(RevitShapeBuilder shapeBuilder)
    {
        this.shapeBuilder = shapeBuilder.ThrowIfNull(nameof(shapeBuilder));
    }

    /// <summary>
    /// Reports no document identity; imported objects are tracked through
    /// RevitImportContext.HostObjects rather than through this bridge.
    /// </summary>
    public Guid GetDocumentId() => Guid.Empty;

    /// <summary>
    /// Returns an empty sequence even after imports, because the created references are kept only
    /// in the import context.
    /// </summary>
    public IEnumerable<DesignAppEntityReference> GetEntities() => Enumerable.Empty<DesignAppEntityReference>();

    /// <summary>
    /// Returns an array aligned index for index with requests; an entry stays null when preparing
    /// that request threw, because the main-thread pass skips requests with no prepared data.
    /// Cancellation is checked before the preparation pass and before each batch, not inside a
    /// running batch.
    /// </summary>
    public async Task<IReadOnlyList<DesignAppEntityReference>> ImportEntities(
        IReadOnlyList<EntityImportRequest> requests,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        // A null slot here marks a request whose geometry could not be prepared.
        RevitImportPrepared?[] prepared = new RevitImportPrepared?[requests.Count];
        DesignAppEntityReference?[] phase2References = new DesignAppEntityReference?[requests.Count];

        for (int index = 0; index < requests.Count; index++) {
            try {
                // Converts the entity's mesh into planar-face form here, off the Revit thread,
                // using the entity's matrix, then drops the raw mesh so only the prepared form is
                // kept.
                RevitImportPrepared p = RevitImportGeometry.Prepare(requests[index].Entity);
                if (p.Mesh is not null) {
                    p.PreparedMesh = PlanarFacePreparer.Prepare(p.Mesh, p.Matrix);
                    p.Mesh = null;
                }
                prepared[index] = p;
            } catch (Exception) {
                phase2References[index] = null;
            }
        }

        // next is the first request not yet handled; each batch starts there and returns the index
        // it reached, e.g. with 300 requests a batch that stops after 120 makes the next batch
        // start at 120.
        int next = 0;
        while (next < requests.Count) {
            cancellationToken.ThrowIfCancellationRequested();

            // Exceptions thrown inside the callback are captured here and rethrown after the
            // await, so they reach the caller of ImportEntities instead of staying inside the
            // external event handler.
            Exception? exception = null;
            // The callback overwrites this with the index its batch reached.
            int importedNext = next;
            await importExternalEvent.RaiseAsync(
                () => {
                    try {
                        importedNext = ImportOnMainThread(requests, prepared, phase2References, next);
                    } catch (Exception caught) {
                        exception = caught;
                    }
                },
                cancellationToken).ConfigureAwait(false);

            if (exception is not null) {
                throw exception;
            }

            next = importedNext;
            // Yields between batches so other queued work gets a turn before the next external
            // event is raised; no yield follows the last batch.
            if (next < requests.Count) {
                await Task.Yield();
            }
        }

        // The null-forgiving operator only satisfies the return type; slots of unprepared requests
        // are still null.
        return phase2References!;
    }

    /// <summary>
    /// The context is read from the first request only, so all requests in a call share it; an
    /// empty list or a context that is not a RevitImportContext throws.
    /// </summary>
    private static RevitImportContext RevitContextOf(IReadOnlyList<EntityImportRequest> requests)
    {
        if (requests.Count > 0 && requests[0].Context is RevitImportContext revitContext) {
            return revitContext;
        }
        throw new InvalidOperationException("Revit import context is unavailable.");
    }

    /// <summary>
    /// Runs on Revit's thread. Processes requests from start in order, creating elements inside one
    /// lazily started transaction, and returns the index of the first request not processed, which
    /// equals requests.Count when everything is done.
    /// </summary>
    private int ImportOnMainThread(
        IReadOnlyList<EntityImportRequest> requests,
        RevitImportPrepared?[] prepared,
        DesignAppEntityReference?[] phase2References,
        int start)
    {
        if (requests.Count == 0) {
            return start;
        }

        RevitImportContext importContext = RevitContextOf(requests);
        // The transaction is opened only when the first element that needs the document is
        // reached, so a run of root, reused or document-less entries never opens one.
        Autodesk.Revit.DB.Transaction? transaction = null;
        long transactionStart = 0;
        int index = start;

        try {
            while (index < requests.Count) {
                // Requests whose preparation failed are skipped and keep a null reference.
                if (prepared[index] is null) {
                    index++;
                    continue;
                }

                EntityImportRequest request = requests[index];
                RevitImportPrepared pr = prepared[index]!;
                Guid id = request.Key.EntityId;

                // An entity already stored, by an earlier request or an earlier import, is reused
                // instead of creating a second element.
                if (importContext.HostObjects.TryGetValue(id, out DesignAppEntityReference? existing) && existing is RevitImportReference existingReference) {
                    phase2References[index] = existingReference;
                    index++;
                    continue;
                }

                // The prepared data travels on the reference so later requests can read its
                // components, matrix and mesh.
                var reference = new RevitImportReference(request.Entity) { Data = pr };

                // Roots create no element. Only the root of the host model triggers creation of
                // the import document, which must exist before any later element can be created.
                if (pr.Components.IsRoot) {
                    if (request.ModelId == importContext.HostModelId) {
                        EnsureDocument(importContext);
                    }
                    ReleaseMeshAndStoreHostObject(importContext, id, reference);
                    phase2References[index] = reference;
                    index++;
                    continue;
                }

                // Without a document nothing can be created, but the reference is still stored so
                // children can find their parents by id.
                if (importContext.Document is null) {
                    ReleaseMeshAndStoreHostObject(importContext, id, reference);
                    phase2References[index] = reference;
                    index++;
                    continue;
                }

                // StartTransaction also records the start time used for the batch time limit.
                transaction ??= StartTransaction(importContext, out transactionStart);

                // Each element gets its own sub-transaction, so a failure in one element rolls
                // back only that element's changes while the enclosing transaction keeps the
                // earlier ones.
                using var subTransaction = new Autodesk.Revit.DB.SubTransaction(importContext.Document);
                subTransaction.Start();
                try {
                    ImportElement(importContext, reference, pr.Components);
                    subTransaction.Commit();
                } catch (Exception) {
                    if (subTransaction.GetStatus() == Autodesk.Revit.DB.TransactionStatus.Started) {
                        subTransaction.RollBack();
                    }
                }

                // The reference is stored only after the import, so an element's own id is not yet
                // in HostObjects while it is imported; any prepared mesh the import left attached
                // is released here.
                ReleaseMeshAndStoreHostObject(importContext, id, reference);
                phase2References[index] = reference;
                index++;

                // Checked only after an element was imported, so every batch imports at least one
                // element; once 500 ms have passed the transaction is committed and the loop exits
                // with index on the next request.
                if (ElapsedSince(transactionStart) >= TransactionDurationLimit) {
                    transaction.Commit();
                    transaction.Dispose();
                    transaction = null;
                    break;
                }
            }
        } finally {
            if (transaction is not null) {
                transaction.Commit();
                transaction.Dispose();
            }
        }

        return index;
    }

    /// <summary>
    /// Longest wall-clock time one transaction stays open before the batch commits and hands
    /// control back.
    /// </summary>
    private static TimeSpan TransactionDurationLimit => TimeSpan.FromMilliseconds(500);

    /// <summary>
    /// The document must already exist; the timestamp is taken after Start, so opening the
    /// transaction does not count against the limit.
    /// </summary>
    private static Autodesk.Revit.DB.Transaction StartTransaction(RevitImportContext importContext, out long start)
    {
        var transaction = new Autodesk.Revit.DB.Transaction(
            importContext.Document ?? throw new InvalidOperationException("Import document is unavailable."),
            "Zalsavex import");
        transaction.Start();
        start = Stopwatch.GetTimestamp();
        return transaction;
    }

    /// <summary>
    /// Converts Stopwatch ticks to a TimeSpan: with a Frequency of 10,000,000 ticks per second, a
    /// difference of 5,000,000 ticks gives 0.5 s, which meets the 500 ms limit.
    /// </summary>
    private static TimeSpan ElapsedSince(long start) =>
        TimeSpan.FromSeconds((Stopwatch.GetTimestamp() - start) / (double)Stopwatch.Frequency);

    /// <summary>
    /// Dispatches on the entity kind; any other kind creates nothing, but the caller still stores
    /// its reference.
    /// </summary>
    private void ImportElement(
        RevitImportContext importContext,
        RevitImportReference reference,
        ImportComponents components)
    {
        switch (components.Kind) {
            case EntityImportKind.Level:
                ImportLevel(importContext, reference, components);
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
            default:
                break;
        }
    }

    /// <summary>
    /// Creates, saves and opens the project document once per import context; later calls return
    /// immediately.
    /// </summary>
    private static void EnsureDocument(RevitImportContext importContext)
    {
        if (importContext.Document is not null) {
            return;
        }

        // The new document uses imperial units; elevations and translations passed to it elsewhere
        // are in feet.
        Autodesk.Revit.DB.Document created = RevitContext.UiApplication.Application.NewProjectDocument(Autodesk.Revit.DB.UnitSystem.Imperial);
        // Any previous binding of the import state is removed before the state is attached to the
        // new document.
        importContext.ImportState.Unbind?.Invoke();
        AttachImport(importContext, created);
        CreateZalsavex3dView(created);
        // The file goes into a temp subfolder, named from the host model id in 32-digit form plus
        // the current UTC time as HHmmss; an existing file of that name is overwritten.
        string folder = Path.Combine(Path.GetTempPath(), "ZalsavexImport");
        Directory.CreateDirectory(folder);
        string path = Path.Combine(
            folder,
            $"{importContext.HostModelId:N}-{DateTime.UtcNow:HHmmss}.rvt");
        created.SaveAs(path, new Autodesk.Revit.DB.SaveAsOptions { OverwriteExistingFile = true });
        // The opened document, not the created one, is what the rest of the import writes into, so
        // the material cache is built for it.
        Autodesk.Revit.UI.UIDocument document = RevitContext.UiApplication.OpenAndActivateDocument(path);
        importContext.Document = document.Document;
        importContext.Materials = new MaterialCache(importContext.Document);
        // If Revit returns a different Document object for the opened file, the import state is
        // moved from the created document to the opened one.
        if (document.Document != created) {
            importContext.ImportState.Unbind?.Invoke();
            AttachImport(importContext, document.Document);
        }
    }

    /// <summary>
    /// Does nothing when the document has no 3D view family type; otherwise the new shaded
    /// isometric view becomes the document's starting view.
    /// </summary>
    private static void CreateZalsavex3dView(Autodesk.Revit.DB.Document document)
    {
        Autodesk.Revit.DB.ViewFamilyType? fileType = new Autodesk.Revit.DB.FilteredElementCollector(document)
            .OfClass(typeof(Autodesk.Revit.DB.ViewFamilyType))
            .Cast<Autodesk.Revit.DB.ViewFamilyType>()
            .FirstOrDefault(type => type.ViewFamily == Autodesk.Revit.DB.ViewFamily.ThreeDimensional);
        if (fileType is null) {
            return;
        }
        Autodesk.Revit.DB.ElementId viewTypeId = fileType.Id;
        PluginFacade.GetService<RevitTransactionsService>().ExecuteInTransaction(() => {
            var view = Autodesk.Revit.DB.View3D.CreateIsometric(document, viewTypeId);
            view.Name = Zalsavex3dViewName;
            view.DisplayStyle = Autodesk.Revit.DB.DisplayStyle.Shading;
            Autodesk.Revit.DB.StartingViewSettings.GetStartingViewSettings(document).ViewId = view.Id;
        }, document, Zalsavex3dViewName);
    }

    /// <summary>
    /// Attaches only when DocumentStateManager already tracks state for the document; otherwise the
    /// call does nothing.
    /// </summary>
    private static void AttachImport(
        RevitImportContext importContext,
        Autodesk.Revit.DB.Document createdDocument)
    {
        DocumentStateManager documentManager = PluginFacade.GetService<DocumentStateManager>();
        if (!documentManager.HasState(createdDocument)) {
            return;
        }
        documentManager[createdDocument].NoodleProjectViewModel.AttachImport(importContext.ImportState);
    }

    /// <summary>
    /// Elevation comes from the prepared data in feet, and a blank name keeps the name Revit
    /// assigns. Storing the level in reference.Element lets TrySetLevel find it later through
    /// HostObjects.
    /// </summary>
    private static void ImportLevel(
        RevitImportContext importContext,
        RevitImportReference reference,
        ImportComponents components)
    {
        if (importContext.Document is null) {
            return;
        }

        double elevationFeet = reference.Data!.ElevationFeet;
        var level = Autodesk.Revit.DB.Level.Create(importContext.Document, elevationFeet);
        if (!string.IsNullOrWhiteSpace(components.Name)) {
            level.Name = components.Name;
        }

        reference.Element = level;
        SetCommentParameter(level, components.EntityId);
        importContext.ImportedLevelIds.Add(components.EntityId);
    }

    private static void ImportAsset(
        RevitImportContext importContext,
        RevitImportReference reference,
        ImportComponents components)
    {
        if (importContext.Document is null) {
            return;
        }

        DomainRevitCategory category = reference.Data!.Category;
        // Shell categories, plumbing fixtures, topography and names containing level head get no
        // DirectShapeType here. Only shell categories are flagged as shell assets, whose type
        // EnsureShellType builds later; the others keep just a category, so their instances and
        // meshes become free-standing shapes.
        if (RevitImportGeometry.IsShellCategory(category) || category == DomainRevitCategory.PlumbingFixture || category == DomainRevitCategory.Topography || IsIgnoredName(components.Name)) {
            reference.IsShellAsset = RevitImportGeometry.IsShellCategory(category);
            reference.CategoryId = CategoryIdFor(importContext, category);
            return;
        }

        Autodesk.Revit.DB.ElementId categoryId = CategoryIdFor(importContext, category);
        // The type name falls back to the entity id in 32-digit form when the name is blank.
        string typeName = string.IsNullOrWhiteSpace(components.Name) ? components.EntityId.ToString("N") : components.Name ?? UIStrings.Untitled;
        var shapeType = Autodesk.Revit.DB.DirectShapeType.Create(importContext.Document, typeName, categoryId);
        // The definition name is always the entity id in that form; PlaceInstance passes it with
        // the type id to create instances.
        string definitionName = components.EntityId.ToString("N");
        Autodesk.Revit.DB.DirectShapeLibrary.GetDirectShapeLibrary(importContext.Document)
            .AddDefinitionType(definitionName, shapeType.Id);

        reference.ShapeType = shapeType;
        reference.CategoryId = categoryId;
        reference.DefinitionName = definitionName;
        reference.Element = shapeType;
        importContext.ImportedAssetIds.Add(components.EntityId);
        SetCommentParameter(shapeType, components.EntityId);
    }

    /// <summary>
    /// Takes the first case that matches: nest the asset's geometry into a parent type, place or
    /// queue an instance of the asset type, place or queue a shell instance, or build the
    /// instance's own mesh as a free-standing shape. An instance matching none of these creates
    /// nothing.
    /// </summary>
    private void ImportInstance(
        RevitImportContext importContext,
        RevitImportReference reference,
        ImportComponents components)
    {
        RevitImportReference? parentRef = Find(importContext, components.MemberOfId);
        RevitImportReference? assetRef = Find(importContext, components.InstanceEntityId);

        // When both parent and asset are DirectShape types, the instance becomes part of the
        // parent's type geometry, so no element is created for it.
        if (parentRef?.ShapeType is not null) {
            if (assetRef?.ShapeType is not null && assetRef.DefinitionName is not null && assetRef.CategoryId is not null) {
                Autodesk.Revit.DB.Transform transform = MatrixToTransform(reference.Data!.Matrix);
                NestInto(importContext, assetRef, parentRef, transform);
                return;
            }
        }

        if (assetRef?.ShapeType is not null && assetRef.DefinitionName is not null && assetRef.CategoryId is not null) {
            Autodesk.Revit.DB.Transform transform = MatrixToTransform(reference.Data!.Matrix);
            // The type has no geometry yet, so the placement is queued under this instance's id
            // and applied when CommitTypeGeometry first sets the type's shape.
            if (!assetRef.HasTypeGeometry) {
                assetRef.PendingPlacements.Add((components.EntityId, transform));
                return;
            }
            PlaceInstance(importContext, reference, assetRef, transform);
            return;
        }

        // A shell asset whose type is not built yet is used only when this instance carries no
        // mesh of its own.
        if (assetRef is not null && assetRef.IsShellAsset && assetRef.ShapeType is null && reference.Data?.PreparedMesh is null) {
            PlaceShellInstance(importContext, reference, assetRef);
            return;
        }

        if (components.HasMesh) {
            CreateProjectShape(importContext, reference, assetRef, components.EntityId);
            // Later meshes whose member is this instance are skipped in ImportMesh, since its own
            // mesh already became a shape.
            reference.MeshConsumed = true;
        }
    }

    /// <summary>
    /// Routes a mesh by what its member has become; the cases are checked in order, so a member
    /// that is the root wins over all others.
    /// </summary>
    private void ImportMesh(
        RevitImportContext importContext,
        RevitImportReference reference,
        ImportComponents components)
    {
        RevitImportReference? member = Find(importContext, components.MemberOfId);

        if (member?.Data?.Components.IsRoot == true)
        {
            // Passing the reference as its own asset means category, name and IFC value come from
            // the mesh entity's own data.
            CreateProjectShape(importContext, reference, reference, components.EntityId);
            return;
        }

        if (member is not null && member.IsShellAsset && member.ShapeType is null) {
            // Held until an instance of the shell asset exists; see HoldShellMesh.
            HoldShellMesh(importContext, member, reference);
            return;
        }

        if (member?.ShapeType is not null) {
            AddTypeGeometry(importContext, member, reference);
            return;
        }

        if (member?.MeshConsumed == true) {
            return;
        }

        // A member that already owns a free-standing shape gets this mesh appended instead of a
        // second element.
        if (member?.Element is Autodesk.Revit.DB.DirectShape shape) {
            AppendProjectShape(importContext, shape, reference);
            return;
        }

        // The shape is tagged with the member's id when there is one, and stored as the member's
        // element so the member's later meshes are appended to it.
        Guid taggedId = member is not null && components.HasMember
            ? components.MemberOfId
            : components.EntityId;
        CreateProjectShape(
            importContext,
            reference,
            FindAsset(importContext, member),
            taggedId);
        if (member is not null) {
            member.Element = reference.Element;
        }
    }

    /// <summary>
    /// Builds the mesh in local coordinates, origin at zero, because type geometry is positioned by
    /// each instance's transform; nothing happens if the build yields no geometry.
    /// </summary>
    private void AddTypeGeometry(
        RevitImportContext importContext,
        RevitImportReference asset,
        RevitImportReference mesh)
    {
        if (importContext.Document is null
            || asset.ShapeType is null
            || !TryBuildLocal(importContext, mesh.Data, out IList<Autodesk.Revit.DB.GeometryObject>? geometry)
            || geometry is null
        ) {
            return;
        }

        CommitTypeGeometry(importContext, asset, geometry);
    }

    /// <summary>
    /// Records the parent so future geometry of target is forwarded to it, then replays the
    /// geometry target already has. The ToArray snapshot keeps the loop stable if a commit adds to
    /// the list.
    /// </summary>
    private static void NestInto(
        RevitImportContext importContext,
        RevitImportReference target,
        RevitImportReference parent,
        Autodesk.Revit.DB.Transform transform)
    {
        target.NestedHosts.Add((parent, transform));
        foreach (IList<Autodesk.Revit.DB.GeometryObject> geometry in target.TypeGeometry.ToArray()) {
            List<Autodesk.Revit.DB.GeometryObject> transformed = TransformGeometry(geometry, transform);
            if (transformed.Count > 0) {
                CommitTypeGeometry(importContext, parent, transformed);
            }
        }
    }

    /// <summary>
    /// Starts a fresh recursion guard for each top-level commit.
    /// </summary>
    private static void CommitTypeGeometry(
        RevitImportContext importContext,
        RevitImportReference asset,
        IList<Autodesk.Revit.DB.GeometryObject> geometry)
    {
        CommitTypeGeometry(importContext, asset, geometry, new HashSet<RevitImportReference>());
    }

    /// <summary>
    /// stack holds the assets being committed along the current propagation chain; an asset already
    /// on it is skipped, which stops cycles such as A nested in B nested in A. It is removed at the
    /// end, so the same asset can still receive geometry through another path.
    /// </summary>
    private static void CommitTypeGeometry(
        RevitImportContext importContext,
        RevitImportReference asset,
        IList<Autodesk.Revit.DB.GeometryObject> geometry,
        HashSet<RevitImportReference> stack)
    {
        if (asset.ShapeType is null || geometry.Count == 0 || !stack.Add(asset)) {
            return;
        }

        // Transformed copies for each nesting parent are computed before this asset changes and
        // sent only after its own shape is updated.
        var propagation = new List<(RevitImportReference Parent, List<Autodesk.Revit.DB.GeometryObject> Geometry)>();
        foreach ((RevitImportReference parent, Autodesk.Revit.DB.Transform transform) in asset.NestedHosts.ToArray()) {
            if (stack.Contains(parent)) {
                continue;
            }
            List<Autodesk.Revit.DB.GeometryObject> transformed = TransformGeometry(geometry, transform);
            if (transformed.Count > 0) {
                propagation.Add((parent, transformed));
            }
        }

        asset.TypeGeometry.Add(geometry);
        // The first geometry replaces the type's shape and releases the queued placements; later
        // geometry is appended. Queued ids are looked up in HostObjects, and ids not found there
        // are dropped when the queue is cleared.
        if (!asset.HasTypeGeometry) {
            asset.ShapeType.SetShape(geometry);
            asset.HasTypeGeometry = true;
            foreach ((Guid instanceId, Autodesk.Revit.DB.Transform transform) in asset.PendingPlacements.ToArray()) {
                if (importContext.HostObjects.TryGetValue(instanceId, out DesignAppEntityReference? reference)
                    && reference is RevitImportReference instance
                ) {
                    PlaceInstance(importContext, instance, asset, transform);
                }
            }
            asset.PendingPlacements.Clear();
        } else {
            asset.ShapeType.AppendShape(geometry);
        }

        foreach ((RevitImportReference parent, List<Autodesk.Revit.DB.GeometryObject> transformed) in propagation) {
            CommitTypeGeometry(importContext, parent, transformed, stack);
        }

        stack.Remove(asset);
    }

    /// <summary>
    /// Only non-empty solids and meshes are carried over; other geometry objects and solids that
    /// come out empty are dropped, so the result can be shorter than the input or empty.
    /// </summary>
    private static List<Autodesk.Revit.DB.GeometryObject> TransformGeometry(
        IList<Autodesk.Revit.DB.GeometryObject> geometry,
        Autodesk.Revit.DB.Transform transform)
    {
        var results = new List<Autodesk.Revit.DB.GeometryObject>();
        foreach (Autodesk.Revit.DB.GeometryObject item in geometry) {
            if (item is Autodesk.Revit.DB.Solid solid && solid.Faces.Size > 0) {
                Autodesk.Revit.DB.Solid transformed = Autodesk.Revit.DB.SolidUtils.CreateTransformed(solid, transform);
                if (transformed.Faces.Size > 0) {
                    results.Add(transformed);
                }
                continue;
            }

            if (item is Autodesk.Revit.DB.Mesh mesh && mesh.NumTriangles > 0) {
                results.AddRange(TransformMesh(mesh, transform));
            }
        }
        return results;
    }

    /// <summary>
    /// Rebuilds a mesh through TessellatedShapeBuilder, each triangle becoming one face whose three
    /// vertices are moved by the transform and which has no material. The builder may return solids
    /// or, as fallback, a mesh; an outcome of Nothing yields an empty list.
    /// </summary>
    private static List<Autodesk.Revit.DB.GeometryObject> TransformMesh(
        Autodesk.Revit.DB.Mesh mesh,
        Autodesk.Revit.DB.Transform transform)
    {
        var builder = new Autodesk.Revit.DB.TessellatedShapeBuilder { Target = Autodesk.Revit.DB.TessellatedShapeBuilderTarget.AnyGeometry, Fallback = Autodesk.Revit.DB.TessellatedShapeBuilderFallback.Mesh };
        builder.OpenConnectedFaceSet(false);
        int faces = 0;
        for (int triangleIndex = 0; triangleIndex < mesh.NumTriangles; triangleIndex++) {
            Autodesk.Revit.DB.MeshTriangle triangle = mesh.get_Triangle(triangleIndex);
            var vertices = new List<Autodesk.Revit.DB.XYZ> { transform.OfPoint(triangle.get_Vertex(0)), transform.OfPoint(triangle.get_Vertex(1)), transform.OfPoint(triangle.get_Vertex(2)) };
            builder.AddFace(new Autodesk.Revit.DB.TessellatedFace(vertices, Autodesk.Revit.DB.ElementId.InvalidElementId));
            faces++;
        }
        if (faces == 0) {
            return new List<Autodesk.Revit.DB.GeometryObject>();
        }
        builder.CloseConnectedFaceSet();
        builder.Build();
        Autodesk.Revit.DB.TessellatedShapeBuilderResult result = builder.GetBuildResult();
        builder.Clear();
        return result.Outcome != Autodesk.Revit.DB.TessellatedShapeBuilderOutcome.Nothing
            ? result.GetGeometricalObjects().ToList()
            : new List<Autodesk.Revit.DB.GeometryObject>();
    }

    /// <summary>
    /// Creates an instance of the asset's DirectShapeType positioned by transform and tags it with
    /// the instance's own entity id, not the asset's. Creates nothing while the document, type,
    /// category or definition name is missing.
    /// </summary>
    private static void PlaceInstance(
        RevitImportContext importContext,
        RevitImportReference reference,
        RevitImportReference asset,
        Autodesk.Revit.DB.Transform transform)
    {
        if (importContext.Document is null
            || asset.ShapeType is null
            || asset.CategoryId is null
            || asset.DefinitionName is null
        ) {
            return;
        }

        var instance = Autodesk.Revit.DB.DirectShape.CreateElementInstance(
            importContext.Document,
            asset.ShapeType.Id,
            asset.CategoryId,
            asset.DefinitionName,
            transform);
        reference.Element = instance;
        SetCommentParameter(instance, reference.Data!.Components.EntityId);
        TrySetLevel(importContext, instance, reference.Data.Components);
    }

    /// <summary>
    /// Creates a free-standing DirectShape from the reference's prepared mesh. The geometry is
    /// built with the mesh's origin as offset and the element is then moved by that offset; offsets
    /// of length 1e-9 or less are not applied.
    /// </summary>
    private void CreateProjectShape(
        RevitImportContext importContext,
        RevitImportReference reference,
        RevitImportReference? asset,
        Guid taggedId)
    {
        if (importContext.Document is null
            || !TryBuildWorld(importContext, reference.Data, out IList<Autodesk.Revit.DB.GeometryObject>? geometry, out Autodesk.Revit.DB.XYZ offset)
        ) {
            return;
        }

        // Category precedence: the asset's resolved category id, then its domain category mapped
        // through CategoryIdFor, then GenericModel when there is no asset.
        Autodesk.Revit.DB.ElementId categoryId = asset?.CategoryId
            ?? CategoryIdFor(importContext, asset?.Data?.Category ?? DomainRevitCategory.GenericModel);
        var shape = Autodesk.Revit.DB.DirectShape.CreateElement(importContext.Document, categoryId);
        shape.SetShape(geometry);
        if (offset.GetLength() > 1e-9) {
            Autodesk.Revit.DB.ElementTransformUtils.MoveElement(importContext.Document, shape.Id, offset);
        }

        string name = asset?.Data?.Components.Name ?? string.Empty;
        if (!string.IsNullOrWhiteSpace(name)) {
            shape.SetName(name);
        }
        TrySetIfc(shape, asset?.Data?.IfcName ?? string.Empty);
        reference.Element = shape;
        SetCommentParameter(shape, taggedId);
        TrySetLevel(importContext, shape, reference.Data!.Components);
    }

    /// <summary>
    /// Unlike CreateProjectShape, the offset is applied by translating the appended geometry, since
    /// the existing element is not moved again.
    /// </summary>
    private void AppendProjectShape(
        RevitImportContext importContext,
        Autodesk.Revit.DB.DirectShape shape,
        RevitImportReference mesh)
    {
        if (!TryBuildWorld(importContext, mesh.Data, out IList<Autodesk.Revit.DB.GeometryObject>? geometry, out Autodesk.Revit.DB.XYZ offset)) {
            return;
        }

        if (offset.GetLength() > 1e-9) {
            geometry = TransformGeometry(geometry, Autodesk.Revit.DB.Transform.CreateTranslation(offset));
        }

        shape.AppendShape(geometry);
    }

    /// <summary>
    /// Builds a prepared mesh with the origin at zero and clears data.PreparedMesh afterwards
    /// whatever the outcome, so the same prepared mesh is not built twice. Returns true only for a
    /// non-empty geometry list.
    /// </summary>
    private bool TryBuildLocal(
        RevitImportContext importContext,
        RevitImportPrepared? data,
        out IList<Autodesk.Revit.DB.GeometryObject>? geometry)
    {
        geometry = null;
        PreparedMesh? pm = data?.PreparedMesh;
        // Fails when the document or material cache is missing, or when the mesh was already taken
        // or released.
        if (importContext.Document is null || importContext.Materials is null || data is null || pm is null || pm.IsReleased) {
            return false;
        }
        Autodesk.Revit.DB.ElementId materialId = importContext.Materials.GetMaterialId(data.Style);
        Autodesk.Revit.DB.TessellatedShapeBuilderResult? result = shapeBuilder.BuildFromPrepared(
            pm, materialId, Autodesk.Revit.DB.XYZ.Zero);
        data.PreparedMesh = null;
        geometry = result?.GetGeometricalObjects();
        return geometry is { Count: > 0 };
    }

    /// <summary>
    /// Same as TryBuildLocal, but passes the prepared mesh's origin to the builder and returns it
    /// as offset for the caller to position the element.
    /// </summary>
    private bool TryBuildWorld(
        RevitImportContext importContext,
        RevitImportPrepared? data,
        out IList<Autodesk.Revit.DB.GeometryObject>? geometry,
        out Autodesk.Revit.DB.XYZ offset)
    {
        geometry = null;
        offset = Autodesk.Revit.DB.XYZ.Zero;
        PreparedMesh? pm = data?.PreparedMesh;
        if (importContext.Document is null || importContext.Materials is null || data is null || pm is null || pm.IsReleased) {
            return false;
        }
        Autodesk.Revit.DB.ElementId materialId = importContext.Materials.GetMaterialId(data.Style);
        offset = new Autodesk.Revit.DB.XYZ(pm.OriginX, pm.OriginY, pm.OriginZ);
        Autodesk.Revit.DB.TessellatedShapeBuilderResult? result = shapeBuilder.BuildFromPrepared(
            pm, materialId, offset);
        data.PreparedMesh = null;
        geometry = result?.GetGeometricalObjects();
        return geometry is { Count: > 0 };
    }

    /// <summary>
    /// Falls back to GenericModel when there is no document, the category is unmapped, or Revit
    /// does not accept the mapped category for DirectShapes.
    /// </summary>
    private static Autodesk.Revit.DB.ElementId CategoryIdFor(RevitImportContext importContext, DomainRevitCategory category)
    {
        if (importContext.Document is null) {
            return new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel);
        }

        Autodesk.Revit.DB.ElementId builtInId = category switch {
            DomainRevitCategory.Walls => new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInCategory.OST_Walls),
            DomainRevitCategory.Floor => new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInCategory.OST_Floors),
            DomainRevitCategory.Roof => new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInCategory.OST_Roofs),
            DomainRevitCategory.Ceiling => new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInCategory.OST_Ceilings),
            DomainRevitCategory.Door => new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInCategory.OST_Doors),
            DomainRevitCategory.Window => new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInCategory.OST_Windows),
            DomainRevitCategory.Furniture => new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInCategory.OST_Furniture),
            DomainRevitCategory.GenericModel => new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel),
            _ => new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel)
        };

        return Autodesk.Revit.DB.DirectShape.IsValidCategoryId(builtInId, importContext.Document)
            ? builtInId
            : new Autodesk.Revit.DB.ElementId(Autodesk.Revit.DB.BuiltInCategory.OST_GenericModel);
    }

    /// <summary>
    /// Guid.Empty means no reference; an id stored with another reference type also yields null.
    /// </summary>
    private static RevitImportReference? Find(RevitImportContext importContext, Guid entityId)
    {
        if (entityId == Guid.Empty) {
            return null;
        }
        return importContext.HostObjects.TryGetValue(entityId, out DesignAppEntityReference? reference)
            ? reference as RevitImportReference
            : null;
    }

    /// <summary>
    /// Resolves whose category and name a shape should use: the parent itself when it is a shell
    /// asset, has a type, or is not an instance; for an instance, the entity it instantiates.
    /// Components are parsed from the entity when the reference carries no prepared data.
    /// </summary>
    private static RevitImportReference? FindAsset(RevitImportContext importContext, RevitImportReference? parent)
    {
        if (parent is null) {
            return null;
        }
        if (parent.IsShellAsset || parent.ShapeType is not null) {
            return parent;
        }
        ImportComponents components = parent.Data?.Components
            ?? ImportComponents.Parse(parent.Entity);
        if (!components.IsInstance) {
            return parent;
        }
        return Find(importContext, components.InstanceEntityId);
    }

    /// <summary>
    /// Types receive the type comments parameter and other elements the instance comments
    /// parameter; a missing or read-only parameter or an empty id leaves the element untouched.
    /// </summary>
    private static void SetCommentParameter(Autodesk.Revit.DB.Element? element, Guid zalsavexEntityId)
    {
        if (element is null || zalsavexEntityId == Guid.Empty) {
            return;
        }
        try {
            var builtIn = element is Autodesk.Revit.DB.ElementType
                ? Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_TYPE_COMMENTS
                : Autodesk.Revit.DB.BuiltInParameter.ALL_MODEL_INSTANCE_COMMENTS;
            Autodesk.Revit.DB.Parameter? parameter = element.get_Parameter(builtIn);
            if (parameter is null || parameter.IsReadOnly) {
                return;
            }
            parameter.Set(CommentPrefix + zalsavexEntityId.ToString("D"));
        } catch (Exception) {
            // Metadata is best-effort and must not break geometry import.
        }
    }

    /// <summary>
    /// Uses the first listed level id that resolves to an imported Level and stops there, even when
    /// the element has no writable level parameter. The element must be non-null once a level is
    /// found.
    /// </summary>
    private static void TrySetLevel(
        RevitImportContext importContext,
        Autodesk.Revit.DB.Element? element,
        ImportComponents components)
    {
        foreach (Guid id in components.LevelIds) {
            Autodesk.Revit.DB.Element? level = Find(importContext, id)?.Element as Autodesk.Revit.DB.Level;
            if (level is not null) {
                Autodesk.Revit.DB.Parameter? parameter = element!.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.FAMILY_LEVEL_PARAM)
                    ?? element.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.SCHEDULE_LEVEL_PARAM);
                if (parameter is not null && !parameter.IsReadOnly) {
                    parameter.Set(level.Id);
                }
                return;
            }
        }
    }

    /// <summary>
    /// Writes the IFC export value only into a writable string parameter; blank values are ignored.
    /// </summary>
    private static void TrySetIfc(Autodesk.Revit.DB.Element element, string ifc)
    {
        if (string.IsNullOrWhiteSpace(ifc)) {
            return;
        }
        Autodesk.Revit.DB.Parameter? parameter = element.get_Parameter(Autodesk.Revit.DB.BuiltInParameter.IFC_EXPORT_ELEMENT_AS);
        if (parameter is not null && !parameter.IsReadOnly && parameter.StorageType == Autodesk.Revit.DB.StorageType.String) {
            parameter.Set(ifc);
        }
    }

    /// <summary>
    /// Reads matrix as a row-major 4x4 array: columns 0 to 2 of the first three rows give the basis
    /// vectors and entries 3, 7 and 11 the translation. Only the translation is scaled, e.g.
    /// matrix[3] = 2 gives origin X = 2 × MetersToFeet, while the basis stays unscaled.
    /// </summary>
    private static Autodesk.Revit.DB.Transform MatrixToTransform(double[] matrix)
    {
        var transform = Autodesk.Revit.DB.Transform.Identity;
        transform.BasisX = new Autodesk.Revit.DB.XYZ(matrix[0], matrix[4], matrix[8]);
        transform.BasisY = new Autodesk.Revit.DB.XYZ(matrix[1], matrix[5], matrix[9]);
        transform.BasisZ = new Autodesk.Revit.DB.XYZ(matrix[2], matrix[6], matrix[10]);
        transform.Origin = new Autodesk.Revit.DB.XYZ(matrix[3], matrix[7], matrix[11]) * RevitImportGeometry.MetersToFeet;
        return transform;
    }

    /// <summary>
    /// Matches level head anywhere in the name, ignoring case, so Level Head 01 is ignored while
    /// null or blank names are not.
    /// </summary>
    private static bool IsIgnoredName(string? name)
    {
        return !string.IsNullOrWhiteSpace(name)
            && name.IndexOf("level head", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Marking HasShellInstances lets HoldShellMesh build the type as soon as later meshes arrive.
    /// Meshes already held are built into the type first; the instance is placed once the type has
    /// geometry and queued otherwise.
    /// </summary>
    private void PlaceShellInstance(
        RevitImportContext importContext,
        RevitImportReference reference,
        RevitImportReference target)
    {
        target.HasShellInstances = true;
        if (target.ShapeType is null && target.ShellMeshes.Count > 0) {
            EnsureShellType(importContext, target);
        }
        Autodesk.Revit.DB.Transform transform = MatrixToTransform(reference.Data!.Matrix);
        if (target.ShapeType is not null && target.HasTypeGeometry) {
            PlaceInstance(importContext, reference, target, transform);
        } else {
            target.PendingPlacements.Add((reference.Data.Components.EntityId, transform));
        }
    }

    /// <summary>
    /// Creates the DirectShapeType of a shell asset from its held meshes, at most once. Queued
    /// placements are copied and cleared before the meshes are committed, so the first commit finds
    /// no queue and every queued instance is placed only after all held meshes are in the type.
    /// </summary>
    private void EnsureShellType(
        RevitImportContext importContext,
        RevitImportReference asset)
    {
        if (importContext.Document is null
            || asset.ShapeType is not null
            || asset.CategoryId is null
            || asset.ShellMeshes.Count == 0
        ) {
            return;
        }

        ImportComponents? components = asset.Data?.Components;
        string typeName = !string.IsNullOrWhiteSpace(components?.Name)
            ? components.Name!
            : components?.EntityId.ToString("N") ?? UIStrings.Untitled;

        var shapeType = Autodesk.Revit.DB.DirectShapeType.Create(importContext.Document, typeName, asset.CategoryId);
        string definitionName = components?.EntityId.ToString("N") ?? typeName;
        Autodesk.Revit.DB.DirectShapeLibrary.GetDirectShapeLibrary(importContext.Document)
            .AddDefinitionType(definitionName, shapeType.Id);

        asset.ShapeType = shapeType;
        asset.DefinitionName = definitionName;
        asset.Element = shapeType;

        if (components is not null) {
            importContext.ImportedAssetIds.Add(components.EntityId);
            SetCommentParameter(shapeType, components.EntityId);
        }

        var pendingCopy = new List<(Guid id, Autodesk.Revit.DB.Transform transform)>(asset.PendingPlacements);
        asset.PendingPlacements.Clear();

        // Each held mesh is reattached to its data because TryBuildLocal reads and then clears
        // data.PreparedMesh.
        foreach ((RevitImportPrepared preparedData, PreparedMesh pm) in asset.ShellMeshes) {
            preparedData.PreparedMesh = pm;
            if (TryBuildLocal(importContext, preparedData, out IList<Autodesk.Revit.DB.GeometryObject>? geometry) && geometry is not null) {
                CommitTypeGeometry(importContext, asset, geometry);
            }
        }
        asset.ShellMeshes.Clear();

        foreach ((Guid instanceId, Autodesk.Revit.DB.Transform xform) in pendingCopy) {
            if (importContext.HostObjects.TryGetValue(instanceId, out DesignAppEntityReference? reference)
                && reference is RevitImportReference instance
            ) {
                PlaceInstance(importContext, instance, asset, xform);
            }
        }
    }

    /// <summary>
    /// Detaching the prepared mesh from the mesh entity's data keeps ReleaseMeshAndStoreHostObject
    /// from releasing it when this reference is stored, so the parent can build it later. The type
    /// is built at once only if an instance of the parent already exists.
    /// </summary>
    private void HoldShellMesh(
        RevitImportContext importContext,
        RevitImportReference parent,
        RevitImportReference reference)
    {
        RevitImportPrepared? data = reference.Data;
        PreparedMesh? pm = data?.PreparedMesh;
        if (data is null || pm is null || pm.IsReleased) {
            return;
        }
        data.PreparedMesh = null;

        parent.ShellMeshes.Add((data, pm));

        if (!parent.HasShellInstances) {
            return;
        }

        EnsureShellType(importContext, parent);
    }

    /// <summary>
    /// Drops the raw mesh, releases any prepared mesh still attached, strips mesh components from
    /// the entity, and registers the reference under its id, replacing any earlier entry.
    /// </summary>
    private static void ReleaseMeshAndStoreHostObject(
        RevitImportContext importContext,
        Guid entityId,
        RevitImportReference reference)
    {
        if (reference.Data is not null) {
            reference.Data.Mesh = null;
            reference.Data.PreparedMesh?.Release();
            reference.Data.PreparedMesh = null;
        }

        Entity entity = reference.Entity;
        // Iterates backwards so RemoveAt does not shift entries not yet visited.
        for (int index = entity.Components.Count - 1; index >= 0; index--) {
            if (entity.Components[index].TypeTag == ComponentTypeTags.Mesh) {
                entity.Components.RemoveAt(index);
            }
        }

        importContext.HostObjects[entityId] = reference;
    }
}
