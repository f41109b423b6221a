/*
 * Turns a Revit link instance into domain meshes and curves limited to a section box.
 * ConvertCallback resolves the linked document and builds the section planes.
 * ClassifyLinkedDocument then walks the elements collected from the link, maps each bounding box
 * into host coordinates and classifies it as Inside, Outside or Cut against the planes.
 * HandleRoute skips Outside elements, exports Inside ones whole and sends Cut ones to the clipping
 * exporters; nested links are opened recursively in Zalsavex2 mode. One output list, one bounding
 * box cache and one per-document geometry cache are shared through the whole traversal, and an
 * empty result ends in EmptyGeometryException.
 */
using System.Runtime.InteropServices;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Architecture;
using Autodesk.Revit.DB.Structure;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.Revit.Extracting;
using Zalsavex.Plugin.Revit.Extracting.Helpers;
using Zalsavex.Plugin.Revit.Extracting.Services;
using Zalsavex.Plugin.Revit.Models;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.Conversions.Converters;
using Options = Autodesk.Revit.DB.Options;

/// <summary>
/// Converts only pending conversions whose element is a RevitLinkInstance; the dispatcher is only
/// passed to the base class and is not used here.
/// </summary>
internal class RevitCroppedLinkInstanceConverter : MainThreadConverterBase<RevitCroppedInstanceConversion>
{
    private readonly ElementCollectorService elementCollectorService;
    private readonly ElementFilterProvider elementFilterProvider;
    /// <summary>
    /// Supplies the replacement ElementId that CreateSyntheticExternalProperties writes into every
    /// exported object's properties, one id per call.
    /// </summary>
    private readonly RevitSyntheticElementIdGenerator syntheticElementIdGenerator;
    /// <summary>
    /// Kept separately from the base logger so the private helpers can write trace, debug and
    /// warning messages.
    /// </summary>
    private readonly ILogger logger;

    public RevitCroppedLinkInstanceConverter(
        ElementCollectorService elementCollectorService,
        ElementFilterProvider elementFilterProvider,
        RevitSyntheticElementIdGenerator syntheticElementIdGenerator,
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitCroppedLinkInstanceConverter> logger) : base(mainThreadDispatcher, logger)
    {
        this.elementCollectorService = elementCollectorService;
        this.elementFilterProvider = elementFilterProvider;
        this.syntheticElementIdGenerator = syntheticElementIdGenerator;
        this.logger = logger;
    }

    /// <summary>
    /// The extra type test is what makes the unchecked cast at the top of ConvertCallback valid.
    /// </summary>
    protected override bool CanConvert(RevitCroppedInstanceConversion pendingConversion) => 
        base.CanConvert(pendingConversion) && pendingConversion.Element is RevitLinkInstance;

    protected override IConversionResult ConvertCallback(RevitCroppedInstanceConversion pendingConversion)
    {
        var revitLinkInstance = (RevitLinkInstance)pendingConversion.Element;

        logger.LogTrace("Processing cropped link instance: {RevitLinkInstanceName}.", revitLinkInstance.Name);

        var options = pendingConversion.ConversionOptions;
        // Only the publishing view's detail level is copied into the options; no view is assigned,
        // so the same options object is used for every element in every linked document.
        var geometryOptions = new Options
        {
            DetailLevel = options.PublishingView.DetailLevel
        };

        // The link type is looked up in the host document by the referenced id and must be a
        // RevitLinkType; it is used here only in log and error messages.
        var revitLinkType = options.Document.GetElement(pendingConversion.ReferencedElementId) as RevitLinkType
            ?? throw new ConversionException($"Failed to get link type {pendingConversion.ReferencedElementId.ToLong()}.");

        // A null linked document means there is nothing to traverse, so the conversion fails at
        // once instead of producing an empty result.
        var linkedDocument = revitLinkInstance.GetLinkDocument()
            ?? throw new ConversionException($"Failed to get linked document for RevitLinkInstance={revitLinkInstance.Id.ToLong()}, LinkTypeId={revitLinkType.Id.ToLong()}.");

        // These planes are used for both the Inside/Outside/Cut classification and every clipping
        // call further down, so all geometry must be in host coordinates before it meets them.
        var sectionPlanes = RevitCroppedGeometryExporter.BuildSectionBoxPlanes(pendingConversion.SectionBox);

        logger.LogDebug(
            "Cropped link conversion initialized. LinkInstanceId={LinkInstanceId}, LinkTypeId={LinkTypeId}, LinkedDocument={LinkedDocumentTitle}, SectionPlanes={SectionPlanesCount}.",
            revitLinkInstance.Id.ToLong(),
            revitLinkType.Id.ToLong(),
            linkedDocument.Title,
            sectionPlanes.Count);

        // Every export path appends to this one list, including the recursive ones for nested
        // links and family subcomponents.
        var domainGeometry = new List<DomainObject>();
        var classificationStats = new TraversalStats();

        // Keys combine the document hash and the element id, so one cache can safely serve the
        // host link and every nested link document; null boxes are cached too.
        var boundingBoxCache = new Dictionary<string, BoundingBoxXYZ>();
        // Holds one GeometryElementCache per document, created lazily by GetGeometryCache and
        // reused by the instance-geometry family path.
        var geometryCacheByDocument = new Dictionary<Document, GeometryElementCache>();

        // The link instance's total transform maps coordinates in the linked document into the
        // host model, where the section box is defined.
        ClassifyLinkedDocument(
            linkedDocument,
            revitLinkInstance,
            revitLinkInstance.GetTotalTransform(),
            sectionPlanes,
            classificationStats,
            domainGeometry,
            options,
            boundingBoxCache,
            geometryCacheByDocument,
            geometryOptions);

        logger.LogDebug(
            "Cropped link traversal classified. LinkInstanceId={LinkInstanceId}, Visited={Visited}, WithBounds={WithBounds}, Inside={Inside}, Cut={Cut}, Outside={Outside}.",
            revitLinkInstance.Id.ToLong(),
            classificationStats.Visited,
            classificationStats.WithBounds,
            classificationStats.Inside,
            classificationStats.Cut,
            classificationStats.Outside);

        logger.LogDebug(
            "Cropped link routing. LinkInstanceId={LinkInstanceId}, Generic={Generic}, Family={Family}, Link={Link}, Cad={Cad}, Stairs={Stairs}, Curves={Curves}.",
            revitLinkInstance.Id.ToLong(),
            classificationStats.RoutedGeneric,
            classificationStats.RoutedFamily,
            classificationStats.RoutedLink,
            classificationStats.RoutedCad,
            classificationStats.RoutedStairs,
            classificationStats.RoutedCurves);

        // The parent model is assigned after the traversal finishes, so objects added by nested
        // links and subcomponents get it as well.
        domainGeometry.ForEach(options.AssignParentModel);

        // An empty list counts as a failure: EmptyGeometryException is thrown with the link
        // instance id rather than returning an empty result.
        if (domainGeometry.Count != 0)
            return new RevitElementConversionResult(pendingConversion.OrderNumber, revitLinkInstance, new DomainObjects(domainGeometry), pendingConversion.ChangeType);

        throw new EmptyGeometryException($"{revitLinkInstance.Id}");
    }

    /// <summary>
    /// Visits each collected element once. Elements without a bounding box are counted only as
    /// Visited. The rest are tallied by relation and route and then exported through HandleRoute.
    /// The method calls itself through ClassifyNestedLink, and each level gets its own document,
    /// link instance and transform.
    /// </summary>
    private void ClassifyLinkedDocument(
        Document linkedDocument,
        RevitLinkInstance hostLinkInstance,
        Transform toWorld,
        IReadOnlyList<Plane> sectionPlanes,
        TraversalStats stats,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        Dictionary<string, BoundingBoxXYZ> boundingBoxCache,
        Dictionary<Document, GeometryElementCache> geometryCacheByDocument,
        Options geometryOptions)
    {
        foreach (var element in GetElementsForClassification(linkedDocument, hostLinkInstance, options))
        {
            // Counted before any filtering, so Visited minus WithBounds is the number of elements
            // skipped for lack of a bounding box plus the nested links opened here.
            stats.Visited++;

            // Only in Zalsavex2 mode are nested links opened and traversed. Otherwise a nested link
            // is classified like any other element, and HandleRoute then skips it.
            if (options.IsZalsavex2 && element is RevitLinkInstance nestedLinkInstance)
            {
                ClassifyNestedLink(
                    nestedLinkInstance,
                    hostLinkInstance,
                    sectionPlanes,
                    stats,
                    domainGeometry,
                    options,
                    boundingBoxCache,
                    geometryCacheByDocument,
                    geometryOptions);
                continue;
            }

            // A false result means no bounding box; such elements are silently dropped from
            // export.
            if (!TryClassifyElement(
                    element,
                    toWorld,
                    sectionPlanes,
                    boundingBoxCache,
                    out var relation))
                continue;

            // Reached only when a bounding box exists, so WithBounds equals Inside + Outside +
            // Cut.
            stats.WithBounds++;

            switch (relation)
            {
                case AxisAlignedBoundsSectionClassification.Inside:
                    stats.Inside++;
                    break;
                case AxisAlignedBoundsSectionClassification.Outside:
                    stats.Outside++;
                    break;
                case AxisAlignedBoundsSectionClassification.Cut:
                    stats.Cut++;
                    break;
            }

            // CountRoute only feeds the statistics; both it and HandleRoute return early for
            // Outside elements.
            CountRoute(element, relation, stats);
            HandleRoute(
                element,
                relation,
                toWorld,
                domainGeometry,
                options,
                sectionPlanes,
                geometryOptions,
                geometryCacheByDocument,
                boundingBoxCache);
        }
    }

    /// <summary>
    /// Resolves a nested link through NestedLinkHostCopies and, when a loaded document is found,
    /// re-runs the classification on that document. The transform comes from the found instance's
    /// own GetTotalTransform and is not combined with the containing link's transform.
    /// </summary>
    private void ClassifyNestedLink(
        RevitLinkInstance nestedInstance,
        RevitLinkInstance containingPlacement,
        IReadOnlyList<Plane> planes,
        TraversalStats stats,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        Dictionary<string, BoundingBoxXYZ> boundingBoxCache,
        Dictionary<Document, GeometryElementCache> geometryCacheByDocument,
        Options geometryOptions)
    {
        // The lookup may return null, and so may GetLinkDocument; both cases end in the same debug
        // message and the nested link adds nothing.
        var hostCopy = NestedLinkHostCopies.Find(containingPlacement, nestedInstance);
        var hostDoc = hostCopy?.GetLinkDocument();

        if (hostDoc is null)
        {
            logger.LogDebug(
                "Nested link instance {NestedInstanceId} in link instance {ContainingInstanceId} has no loaded host copy. It is not exported.",
                nestedInstance.Id.ToLong(),
                containingPlacement.Id.ToLong());
            return;
        }

        var nestedToWorld = hostCopy!.GetTotalTransform();

        // This counter counts nested links that were opened; CountRoute also adds to RoutedLink
        // for links that reach it outside Zalsavex2 mode.
        stats.RoutedLink++;

        // The same caches and output list are passed down, so bounding boxes and geometry caches
        // from the nested document are shared with the outer traversal.
        ClassifyLinkedDocument(
            hostDoc,
            hostCopy,
            nestedToWorld,
            planes,
            stats,
            domainGeometry,
            options,
            boundingBoxCache,
            geometryCacheByDocument,
            geometryOptions);
    }

    /// <summary>
    /// Chooses an export path from the relation and the RouteKind. Outside elements and links are
    /// dropped. Inside elements of the listed kinds are exported without clipping. Everything else
    /// goes to TryAddCutElement, which also covers Inside family instances, because Family has no
    /// case in the Inside switch.
    /// </summary>
    private void HandleRoute(
        Element element,
        AxisAlignedBoundsSectionClassification relation,
        Transform toWorld,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        IReadOnlyList<Plane> sectionPlanes,
        Options geometryOptions,
        Dictionary<Document, GeometryElementCache> geometryCacheByDocument,
        Dictionary<string, BoundingBoxXYZ> boundingBoxCache)
    {
        if (relation == AxisAlignedBoundsSectionClassification.Outside) return;

        var routeKind = ResolveRouteKind(element);
        // In Zalsavex2 mode nested links are handled before this point, so this line drops the
        // links met in the other mode.
        if (routeKind == RouteKind.Link) return;

        if (relation == AxisAlignedBoundsSectionClassification.Inside)
        {
            switch (routeKind)
            {
                case RouteKind.Cad:
                    // Inside CAD imports are exported unclipped (last argument false): a mesh pass
                    // followed by a curve pass.
                    AddCadGeometry((ImportInstance)element, toWorld, domainGeometry, options, geometryOptions, sectionPlanes, false);
                    return;
                case RouteKind.Stairs:
                    TryAddInsideStairs(element, toWorld, domainGeometry, options, geometryOptions);
                    return;
                case RouteKind.ModelCurve:
                    TryAddInsideModelCurve((ModelCurve)element, toWorld, domainGeometry, options, geometryOptions);
                    return;
                case RouteKind.Curves:
                    TryAddInsideMeshOrCurve(element, toWorld, domainGeometry, options, geometryOptions);
                    return;
                case RouteKind.Generic:
                    // The reason string appears only in the debug log; null geometry makes
                    // TryAddInsideMesh fetch it from the element.
                    TryAddInsideMesh(element, toWorld, domainGeometry, options, geometryOptions, "inside-generic", null);
                    return;
            }
        }

        // Cut elements of any kind, and Inside family instances, end up here; the section planes
        // are applied on this path.
        TryAddCutElement(
            element,
            toWorld,
            routeKind,
            domainGeometry,
            options,
            sectionPlanes,
            geometryOptions,
            geometryCacheByDocument,
            boundingBoxCache);
    }

    /// <summary>
    /// Exports an element as meshes without clipping. Geometry is taken from the argument or read
    /// from the element, moved into host coordinates, then turned into mesh parts. Null geometry or
    /// no mesh parts raise EmptyGeometryException, which is caught below, so this method never
    /// throws it to its caller.
    /// </summary>
    private void TryAddInsideMesh(
        Element element,
        Transform toWorld,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        Options geometryOptions,
        string reason,
        GeometryElement? geometry = null)
    {
        try
        {
            geometry ??= element.get_Geometry(geometryOptions) ?? throw new EmptyGeometryException(element.Id.ToString());

            // The geometry is moved into host coordinates before meshing, so the mesh parts need
            // no further transform.
            geometry = geometry.GetTransformed(toWorld);
            // The layered material id is passed to the mesh exporter together with the document
            // and publishing view.
            var layeredMaterialId = element.GetLayeredMaterialId();

            var meshParts = GeometryExporter.ExportToMeshParts(
                geometry,
                options.Units,
                options.MeshQuality,
                false,
                element.Document,
                options.PublishingView,
                layeredMaterialId,
                element is FamilySymbol or CADLinkType);

            // Throwing here sends the empty case to the shared catch block rather than a separate
            // log line.
            if (meshParts is null || meshParts.Count == 0)
                throw new EmptyGeometryException($"{element.Id}");

            domainGeometry.AddRange(CreateDomainMeshes(element, options, meshParts));

            logger.LogDebug(
                "Inside element exported as mesh. ElementId={ElementId}, Path={Path}.",
                element.Id.ToLong(),
                reason);
        }
        catch (EmptyGeometryException)
        {
            logger.LogDebug(
                "Inside element produced no geometry. ElementId={ElementId}, RouteKind={RouteKind}.",
                element.Id.ToLong(),
                ResolveRouteKind(element));
        }
    }

    /// <summary>
    /// Tries a mesh export first. If the mesh exporter returns no parts, the method falls back to
    /// the Curve objects found directly in the transformed geometry. Null geometry and a missing
    /// curve set each end with a warning, not an exception.
    /// </summary>
    private void TryAddInsideMeshOrCurve(
        Element element,
        Transform toWorld,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        Options geometryOptions)
    {
        try
        {
            var geometry = element.get_Geometry(geometryOptions);
            if (geometry == null)
            {
                logger.LogWarning("Element ID{ElementId} {TypeName} have no geometry.", element.Id.ToString(), element.GetType().Name);
                return;
            }

            geometry = geometry.GetTransformed(toWorld);
            var layeredMaterialId = element.GetLayeredMaterialId();

            var meshParts = GeometryExporter.ExportToMeshParts(
                geometry,
                options.Units,
                options.MeshQuality,
                false,
                element.Document,
                options.PublishingView,
                layeredMaterialId,
                element is FamilySymbol or CADLinkType);

            if (meshParts is not null && meshParts.Count != 0)
            {
                domainGeometry.AddRange(CreateDomainMeshes(element, options, meshParts));

                logger.LogDebug(
                    "Inside curve-like element exported as mesh. ElementId={ElementId}.",
                    element.Id.ToLong());
                return;
            }

            // OfType<Curve> keeps only curves that are direct members of the geometry element;
            // curves inside nested geometry instances are not collected here.
            var curves = geometry.OfType<Curve>().ToList();
            if (curves.Count == 0)
            {
                logger.LogWarning("Element ID{ElementId} {TypeName} have no curve data.", element.Id.ToString(), element.GetType().Name);
                return;
            }

            // The curve list is non-empty here, which CreateDomainCurveObject requires; false
            // selects the merge mode used for non-model curves.
            domainGeometry.Add(CreateDomainCurveObject(element, options, curves, false));

            logger.LogDebug(
                "Inside curve-like element exported with curve fallback. ElementId={ElementId}.",
                element.Id.ToLong());
        }
        catch (EmptyGeometryException)
        {
            logger.LogDebug(
                "Inside curve-like element produced no geometry. ElementId={ElementId}.",
                element.Id.ToLong());
        }
    }

    /// <summary>
    /// Exports Stairs and MultistoryStairs through StairsExporter, giving each call a new Guid and
    /// fresh synthetic properties. Any other element type, or an empty result, only logs the
    /// unsupported-type warning. The exporter's meshes are not in host coordinates, so
    /// TransformDomainMeshes is applied before they are added.
    /// </summary>
    private void TryAddInsideStairs(
        Element element,
        Transform toWorld,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        Options geometryOptions)
    {
        try
        {
            var properties = CreateSyntheticExternalProperties(element);
            // A fresh cache is created for each stairs element here rather than taken from the
            // per-document dictionary.
            var geometryCache = new GeometryElementCache(geometryOptions);

            var meshes = element switch
            {
                Stairs stairs => StairsExporter.Export(
                    stairs,
                    options.PublishingView,
                    geometryCache,
                    options.Units,
                    Guid.NewGuid(),
                    options.MeshQuality,
                    properties,
                    options.DocumentAssetId,
                    options.IsZalsavex2,
                    logger),
                MultistoryStairs multistoryStairs => StairsExporter.ExportMultistoryStairs(
                    multistoryStairs,
                    options.PublishingView,
                    geometryCache,
                    options.Units,
                    Guid.NewGuid(),
                    options.MeshQuality,
                    properties,
                    options.DocumentAssetId,
                    options.IsZalsavex2,
                    logger),
                _ => null,
            };

            if (meshes is null || meshes.Count == 0)
            {
                logger.LogWarning(
                    "Unsupported stairs element type: ID{ElementId} {TypeName}.",
                    element.Id.ToString(),
                    element.GetType().Name);
                return;
            }

            // The stairs meshes are moved after export because the exporter got no link transform;
            // ToAlmetiaScale is the factor that converts their vertex values back to Revit
            // internal units.
            TransformDomainMeshes(meshes, toWorld, options.Units.ToAlmetiaScale);
            domainGeometry.AddRange(meshes);

            logger.LogDebug(
                "Inside stairs exported using StairsExporter. ElementId={ElementId}.",
                element.Id.ToLong());
        }
        catch (EmptyGeometryException)
        {
            logger.LogDebug(
                "Inside stairs produced no geometry. ElementId={ElementId}.",
                element.Id.ToLong());
        }
    }

    /// <summary>
    /// Vertices are a flat list of x, y, z triples in output units. Each triple is divided by
    /// scale, mapped through toWorld and multiplied by scale again. Example: scale 2, vertex (2, 4,
    /// 6) becomes local (1, 2, 3); a translation of (10, 0, 0) gives (11, 2, 3), stored as (22, 4,
    /// 6).
    /// </summary>
    private static void TransformDomainMeshes(IReadOnlyList<DomainMesh> meshes, Transform toWorld, double scale)
    {
        foreach (var mesh in meshes)
        {
            // Meshes with fewer than one full triple are left untouched.
            if (mesh.Vertices == null || mesh.Vertices.Count < 3)
                continue;

            // A List<double> is edited in place; any other collection is copied first, and the
            // copy is assigned back below.
            var values = mesh.Vertices as List<double> ?? mesh.Vertices.ToList();
            // The condition i + 2 < Count stops before an incomplete trailing triple, so any one
            // or two extra values are left unchanged.
            for (var i = 0; i + 2 < values.Count; i += 3)
            {
                var local = new XYZ(values[i] / scale, values[i + 1] / scale, values[i + 2] / scale);
                var transformed = toWorld.OfPoint(local);
                values[i] = transformed.X * scale;
                values[i + 1] = transformed.Y * scale;
                values[i + 2] = transformed.Z * scale;
            }

            mesh.Vertices = values;
        }
    }

    /// <summary>
    /// Sends cut elements by RouteKind. Family instances and CAD imports get their own paths when
    /// the element type matches. Curve-like kinds go to the mesh-or-curve and model-curve paths.
    /// Every other kind, including Stairs, Generic and a failed type check, uses the plain clipped
    /// mesh path. EmptyGeometryException from any of these calls is caught and logged here.
    /// </summary>
    private void TryAddCutElement(
        Element element,
        Transform toWorld,
        RouteKind routeKind,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        IReadOnlyList<Plane> sectionPlanes,
        Options geometryOptions,
        Dictionary<Document, GeometryElementCache> geometryCacheByDocument,
        Dictionary<string, BoundingBoxXYZ> boundingBoxCache)
    {
        try
        {
            // A FamilyInstance always resolves to Family, so this branch runs for every family
            // instance that reaches the cut path.
            if (routeKind == RouteKind.Family)
            {
                if (element is FamilyInstance familyInstance)
                {
                    AddFamilyInstanceMeshes(
                        familyInstance,
                        toWorld,
                        domainGeometry,
                        options,
                        sectionPlanes,
                        geometryOptions,
                        geometryCacheByDocument,
                        boundingBoxCache);
                    return;
                }
            }

            if (routeKind == RouteKind.Cad)
            {
                if (element is ImportInstance importInstance)
                {
                    // true makes AddCadGeometry clip both the mesh and the curves against the
                    // section planes.
                    AddCadGeometry(importInstance, toWorld, domainGeometry, options, geometryOptions, sectionPlanes, true);
                    return;
                }
            }

            if (routeKind == RouteKind.Curves)
            {
                AddCutMeshOrCurve(element, toWorld, domainGeometry, options, sectionPlanes, geometryOptions);
            }
            else if (routeKind == RouteKind.ModelCurve)
            {
                // The cast is valid because only a ModelCurve resolves to RouteKind.ModelCurve.
                AddCutModelCurve((ModelCurve)element, toWorld, domainGeometry, options, sectionPlanes, geometryOptions);
            }
            else
            {
                AddCutMesh(element, toWorld, domainGeometry, options, sectionPlanes, geometryOptions, "cut-mesh");
            }
        }
        catch (EmptyGeometryException)
        {
            logger.LogDebug(
                "Cut element produced no geometry. ElementId={ElementId}, RouteKind={RouteKind}.",
                element.Id.ToLong(),
                routeKind);
        }
    }

    /// <summary>
    /// Exports the instance's own geometry through one of two clipping exporters and then walks its
    /// subcomponents. Subcomponents are filtered out of the element collection by
    /// ShouldSkipForExtractionLike, so this recursion is the only way they are exported.
    /// </summary>
    private void AddFamilyInstanceMeshes(
        FamilyInstance familyInstance,
        Transform toWorld,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        IReadOnlyList<Plane> sectionPlanes,
        Options geometryOptions,
        Dictionary<Document, GeometryElementCache> geometryCacheByDocument,
        Dictionary<string, BoundingBoxXYZ> boundingBoxCache)
    {
        // InstanceGeometryDetection decides which exporter handles the family, using the cache
        // that belongs to the instance's own document.
        if (InstanceGeometryDetection.UsesInstanceGeometry(
                familyInstance,
                GetGeometryCache(familyInstance.Document, geometryCacheByDocument, geometryOptions),
                logger))
        {
            AddVoidCutFamilyMeshOnly(
                familyInstance,
                toWorld,
                domainGeometry,
                options,
                sectionPlanes,
                geometryCacheByDocument,
                geometryOptions);
        }
        else
        {
            AddCutFamilyMeshOnly(
                familyInstance,
                toWorld,
                domainGeometry,
                options,
                sectionPlanes,
                geometryOptions);
        }

        ProcessFamilySubComponentMeshes(
            familyInstance,
            toWorld,
            domainGeometry,
            options,
            sectionPlanes,
            geometryOptions,
            geometryCacheByDocument,
            boundingBoxCache,
            depth: 0);
    }

    /// <summary>
    /// Reads the import's geometry once and exports it twice: first as meshes (clipped or not),
    /// then as curves through AddCadCurves. Null geometry is logged and nothing is added.
    /// </summary>
    private void AddCadGeometry(
        ImportInstance importInstance,
        Transform toWorld,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        Options geometryOptions,
        IReadOnlyList<Plane> sectionPlanes,
        bool clipToSectionBox)
    {
        var geometry = importInstance.get_Geometry(geometryOptions);
        if (geometry == null)
        {
            logger.LogDebug(
                "CAD import produced no geometry. InstanceId={InstanceId}.",
                importInstance.Id.ToLong());
            return;
        }

        if (clipToSectionBox)
            AddCutMesh(importInstance, toWorld, domainGeometry, options, sectionPlanes, geometryOptions, "cut-cad", geometry);
        else
            TryAddInsideMesh(importInstance, toWorld, domainGeometry, options, geometryOptions, "inside-cad", geometry);

        // The curve pass runs even when the mesh pass added nothing; both passes use the same
        // untransformed geometry and each applies toWorld itself.
        AddCadCurves(importInstance, geometry, toWorld, domainGeometry, options, sectionPlanes, clipToSectionBox);
    }

    /// <summary>
    /// Extracts every curve of the import, moves it into host coordinates and optionally clips it.
    /// Each resulting curve becomes a separate domain object. Any exception is logged as a warning
    /// and swallowed, so curve failures never cancel the meshes already added.
    /// </summary>
    private void AddCadCurves(
        ImportInstance importInstance,
        GeometryElement geometry,
        Transform toWorld,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        IReadOnlyList<Plane> sectionPlanes,
        bool clipToSectionBox)
    {
        try
        {
            var curves = RevitCroppedGeometryExporter.ExtractAllCurves(
                    geometry,
                    importInstance.Document,
                    options.PublishingView)
                .Select(curve => curve.CreateTransformed(toWorld))
                .ToList();

            // The application's ShortCurveTolerance is passed to CropCurvesToSectionBox along with
            // the planes.
            var processedCurves = clipToSectionBox
                ? RevitCroppedGeometryExporter.CropCurvesToSectionBox(
                    curves,
                    sectionPlanes,
                    importInstance.Document.Application.ShortCurveTolerance)
                : curves;

            // Wrapping each curve in a one-element array sends it down the single-curve branch of
            // CreateDomainCurveObject, so CAD curves are never merged into polylines.
            domainGeometry.AddRange(processedCurves.Select(curve => CreateDomainCurveObject(importInstance, options, new[] { curve }, false)));
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "Failed to export CAD curve geometry. InstanceId={InstanceId}.", importInstance.Id.ToLong());
        }
    }

    /// <summary>
    /// Collects clipped meshes for the family instance into a dictionary keyed by material id, then
    /// converts them to domain meshes. The returned symbol id is used only in log messages. An
    /// empty dictionary is logged and nothing is added.
    /// </summary>
    private void AddCutFamilyMeshOnly(
        FamilyInstance familyInstance,
        Transform toWorld,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        IReadOnlyList<Plane> sectionPlanes,
        Options geometryOptions)
    {
        var meshesByMaterial = new Dictionary<ElementId, List<MeshGeometry>>();
        // CollectCroppedFamilyInstanceMesh receives toWorld and the planes, so its meshes come
        // back in host coordinates and already clipped.
        var symbolId = RevitCroppedGeometryExporter.CollectCroppedFamilyInstanceMesh(
            familyInstance,
            toWorld,
            sectionPlanes,
            geometryOptions,
            options.Units,
            options.MeshQuality,
            meshesByMaterial);

        if (meshesByMaterial.Count == 0)
        {
            logger.LogDebug(
                "Cut family mesh skipped: no clipped meshes collected. InstanceId={InstanceId}, SymbolId={SymbolId}.",
                familyInstance.Id.ToLong(),
                symbolId.ToLong());
            return;
        }

        // Returns false, after its own warning, when no per-material parts were produced; the
        // success log is then skipped.
        if (!AddDomainMeshesByElement(familyInstance, domainGeometry, options, meshesByMaterial, out var meshPartLists))
            return;

        logger.LogDebug(
            "Cut family instance exported as cropped mesh. InstanceId={InstanceId}, SymbolId={SymbolId}, MeshBucketCount={MeshBucketCount}, SchemaCount={SchemaCount}.",
            familyInstance.Id.ToLong(),
            symbolId.ToLong(),
            meshesByMaterial.Count,
            meshPartLists.Count);
    }

    /// <summary>
    /// Exports the family instance meshes through the instance-geometry cropping path.
    /// Does not recurse into subcomponents here.
    /// </summary>
    private void AddVoidCutFamilyMeshOnly(
        FamilyInstance familyInstance,
        Transform toWorld,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        IReadOnlyList<Plane> sectionPlanes,
        Dictionary<Document, GeometryElementCache> geometryCacheByDocument,
        Options geometryOptions)
    {
        // The cache is shared per document, so geometry read for one instance-geometry family can
        // be reused by later ones from the same link.
        var geometryCache = GetGeometryCache(familyInstance.Document, geometryCacheByDocument, geometryOptions);

        var meshesByMaterial = RevitInstanceGeometryMeshExporter.TryExportMeshesByMaterial(
            familyInstance,
            geometryCache,
            options,
            toWorld,
            sectionPlanes);

        // A null result is the exporter's signal that nothing was collected; an empty dictionary
        // would instead be reported by AddDomainMeshesByElement.
        if (meshesByMaterial is null)
        {
            logger.LogDebug(
                "Instance-geometry family mesh skipped: no meshes collected. InstanceId={InstanceId}.",
                familyInstance.Id.ToLong());
            return;
        }

        if (!AddDomainMeshesByElement(familyInstance, domainGeometry, options, meshesByMaterial, out _))
            return;

        logger.LogDebug(
            "Instance-geometry family instance exported as mesh under host document asset. InstanceId={InstanceId}.",
            familyInstance.Id.ToLong());
    }

    /// <summary>
    /// Groups the material-keyed meshes into lists of mesh parts. Each list becomes its own batch
    /// of domain meshes with a new id provider and new synthetic properties, so every batch gets a
    /// different synthetic ElementId. The element's parameters are read once and shared by all
    /// batches. Returns false when there are no lists.
    /// </summary>
    private bool AddDomainMeshesByElement(
        Element element,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial,
        out List<List<DomainMeshPart>> meshPartLists)
    {
        meshPartLists = GeometryExporter.ToPerMaterialMeshParts(meshesByMaterial, element.Document);

        if (meshPartLists.Count == 0)
        {
            logger.LogWarning("FamilyInstance ID{ElementId} {TypeName} have no geometry.",
                element.Id.ToString(), element.GetType().Name);
            return false;
        }

        // Read once outside the loop; every batch gets the same parameter set.
        var parameters = element.GetAllParameters(logger);

        foreach (var meshParts in meshPartLists)
        {
            var properties = CreateSyntheticExternalProperties(element);
            // Passing DocumentAssetId as parent attaches each mesh to the document asset and not
            // to the link instance.
            var meshesByDocumentAsset = DomainMeshFactory.CreateMeshes(
                new UniqueZalsavexObjectIdProvider(Guid.NewGuid()),
                meshParts,
                options.Units.TargetUnit,
                properties,
                properties: parameters,
                parentObjectId: options.DocumentAssetId,
                name: element.GetZalsavexDisplayName());

            domainGeometry.AddRange(meshesByDocumentAsset);
        }

        return true;
    }

    /// <summary>
    /// Walks a family instance's subcomponents depth-first. Each one is checked against the section
    /// box on its own bounding box, exported through the same two-way choice as the top-level
    /// instance, and then searched for its own subcomponents. The recursion ends at components with
    /// no subcomponents; depth is used only for logging.
    /// </summary>
    private void ProcessFamilySubComponentMeshes(
        FamilyInstance parentInstance,
        Transform toWorld,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        IReadOnlyList<Plane> sectionPlanes,
        Options geometryOptions,
        Dictionary<Document, GeometryElementCache> geometryCacheByDocument,
        Dictionary<string, BoundingBoxXYZ> boundingBoxCache,
        int depth)
    {
        var subComponents = parentInstance.GetSubComponentIds();

        logger.LogDebug(
            "Processing family subcomponent meshes. ParentInstanceId={ParentInstanceId}, Depth={Depth}, SubComponentCount={SubComponentCount}.",
            parentInstance.Id.ToLong(),
            depth,
            subComponents.Count);

        foreach (var subComponentId in subComponents)
        {
            // Subcomponent ids are looked up in the parent's document, which is why the parent's
            // toWorld is reused unchanged for them.
            if (parentInstance.Document.GetElement(subComponentId) is not FamilyInstance subComponentInstance)
            {
                logger.LogDebug(
                    "Skipping subcomponent id {SubComponentId}: element is not FamilyInstance.",
                    subComponentId.ToLong());

                continue;
            }

            var isRegular = TryClassifyElement(
                subComponentInstance,
                toWorld,
                sectionPlanes,
                boundingBoxCache,
                out var relation);

            if (!isRegular)
            {
                logger.LogDebug(
                    "Skipping subcomponent id {SubComponentId}: unable to classify without bounding box.",
                    subComponentInstance.Id.ToLong());

                continue;
            }

            // Only Outside is skipped; Inside and Cut subcomponents both take the clipping
            // exporters.
            if (relation == AxisAlignedBoundsSectionClassification.Outside)
                continue;

            if (InstanceGeometryDetection.UsesInstanceGeometry(
                    subComponentInstance,
                    GetGeometryCache(subComponentInstance.Document, geometryCacheByDocument, geometryOptions),
                    logger))
            {
                AddVoidCutFamilyMeshOnly(
                    subComponentInstance,
                    toWorld,
                    domainGeometry,
                    options,
                    sectionPlanes,
                    geometryCacheByDocument,
                    geometryOptions);
            }
            else
            {
                AddCutFamilyMeshOnly(
                    subComponentInstance,
                    toWorld,
                    domainGeometry,
                    options,
                    sectionPlanes,
                    geometryOptions);
            }

            // Every non-Outside subcomponent is searched further, whichever exporter handled its
            // own geometry.
            ProcessFamilySubComponentMeshes(
                subComponentInstance,
                toWorld,
                domainGeometry,
                options,
                sectionPlanes,
                geometryOptions,
                geometryCacheByDocument,
                boundingBoxCache,
                depth: depth + 1);
        }
    }

    /// <summary>
    /// Clips an element's geometry against the section planes and adds the result as per-material
    /// meshes. The geometry is passed in host form but not pre-transformed: CollectCroppedMeshes
    /// receives toWorld itself. Null geometry ends with a warning, and so does an empty clip result
    /// (inside AddDomainMeshesByElement), without throwing.
    /// </summary>
    private void AddCutMesh(
        Element element,
        Transform toWorld,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        IReadOnlyList<Plane> sectionPlanes,
        Options geometryOptions,
        string reason,
        GeometryElement? geometry = null)
    {
        geometry ??= element.get_Geometry(geometryOptions);

        if (geometry == null)
        {
            logger.LogWarning("Element ID{ElementId} {TypeName} have no geometry.", element.Id.ToString(), element.GetType().Name);
            return;
        }

        var meshesByMaterial = new Dictionary<ElementId, List<MeshGeometry>>();
        RevitCroppedGeometryExporter.CollectCroppedMeshes(
            geometry,
            toWorld,
            sectionPlanes,
            options.Units,
            options.MeshQuality,
            meshesByMaterial);

        if (!AddDomainMeshesByElement(element, domainGeometry, options, meshesByMaterial, out var meshPartLists))
            return;

        logger.LogDebug(
            "Cut element exported as mesh. ElementId={ElementId}, Path={Path}, SchemaCount={SchemaCount}.",
            element.Id.ToLong(),
            reason,
            meshPartLists.Count);
    }

    /// <summary>
    /// Tries clipped meshes first. The method returns as soon as AddCutMesh completes, even if
    /// nothing was added. Only an EmptyGeometryException escaping AddCutMesh leads to reading the
    /// element's direct curves, transforming and clipping them, and adding them as one merged curve
    /// object.
    /// </summary>
    private void AddCutMeshOrCurve(
        Element element,
        Transform toWorld,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        IReadOnlyList<Plane> sectionPlanes,
        Options geometryOptions)
    {
        try
        {
            AddCutMesh(element, toWorld, domainGeometry, options, sectionPlanes, geometryOptions, "mesh-first");
            return;
        }
        catch (EmptyGeometryException)
        {
            // Element is not regular geometry, continue as curve-like.
        }

        List<Curve> curves;

        try
        {
            var geometry = element.get_Geometry(geometryOptions);
            if (geometry == null)
            {
                logger.LogWarning("Element ID{ElementId} {TypeName} have no geometry.", element.Id.ToString(), element.GetType().Name);
                return;
            }

            geometry = geometry.GetTransformed(toWorld);

            curves = geometry.OfType<Curve>().ToList();
        }
        catch (SEHException exception)
        {
            logger.LogWarning(exception, "SEHException when reading cut curve geometry for element {ElementId}.", element.Id);
            throw new EmptyGeometryException(element.Id.ToString());
        }

        if (curves.Count == 0)
        {
            logger.LogWarning("Element ID{ElementId} {TypeName} have no curve data.", element.Id.ToString(), element.GetType().Name);
            return;
        }

        var processedCurves = RevitCroppedGeometryExporter.CropCurvesToSectionBox(
            curves,
            sectionPlanes,
            element.Document.Application.ShortCurveTolerance);

        // Every curve fell outside the box; this is expected for cut elements, so it is only
        // traced.
        if (processedCurves.Count == 0)
        {
            logger.LogTrace("Element ID{ElementId} {TypeName} all curves cropped.", element.Id.ToString(), element.GetType().Name);
            return;
        }

        domainGeometry.Add(CreateDomainCurveObject(element, options, processedCurves, false));

        logger.LogDebug(
            "Cut element exported with curve fallback. ElementId={ElementId}.",
            element.Id.ToLong());
    }

    /// <summary>
    /// Exports an Inside model curve without clipping. sameParameterSpace is true for model curves
    /// when several are merged. This method is called outside any catch, so an
    /// EmptyGeometryException from GetElementCurves propagates out of ConvertCallback.
    /// </summary>
    private void TryAddInsideModelCurve(
        ModelCurve modelCurve,
        Transform toWorld,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        Options geometryOptions)
    {
        var curves = GetElementCurves(modelCurve, toWorld, geometryOptions);
        if (curves.Count == 0)
        {
            logger.LogWarning("ModelCurve ID{ModelCurveId} have no curve data.", modelCurve.Id.ToString());
            return;
        }

        domainGeometry.Add(CreateDomainCurveObject(modelCurve, options, curves, true));

        logger.LogDebug(
            "Inside model curve exported with dedicated curve path. ElementId={ElementId}.",
            modelCurve.Id.ToLong());
    }

    private void AddCutModelCurve(
        ModelCurve modelCurve,
        Transform toWorld,
        List<DomainObject> domainGeometry,
        Revit3DConversionOptions options,
        IReadOnlyList<Plane> sectionPlanes,
        Options geometryOptions)
    {
        // An empty list from GetElementCurves passes through cropping and ends in the same warning
        // as a fully cropped curve.
        var curves = GetElementCurves(modelCurve, toWorld, geometryOptions);
        var processedCurves = RevitCroppedGeometryExporter.CropCurvesToSectionBox(
            curves,
            sectionPlanes,
            modelCurve.Document.Application.ShortCurveTolerance);

        if (processedCurves.Count == 0)
        {
            logger.LogWarning("ModelCurve ID{ModelCurveId} have no curve data.", modelCurve.Id.ToString());
            return;
        }

        domainGeometry.Add(CreateDomainCurveObject(modelCurve, options, processedCurves, true));

        logger.LogDebug(
            "Cut model curve exported with dedicated clipped curve path. ElementId={ElementId}.",
            modelCurve.Id.ToLong());
    }

    /// <summary>
    /// Returns the direct Curve members of the element's geometry in host coordinates, or an empty
    /// list when the element has no geometry. A native SEHException raised inside the try is
    /// rethrown as EmptyGeometryException for the caller's handler.
    /// </summary>
    private List<Curve> GetElementCurves(Element element, Transform toWorld, Options geometryOptions)
    {
        GeometryElement geometry;
        IEnumerable<Curve> curves;

        try
        {
            geometry = element.get_Geometry(geometryOptions);
            if (geometry == null)
                return [];

            geometry = geometry.GetTransformed(toWorld);
            curves = geometry.OfType<Curve>();
        }
        catch (SEHException exception)
        {
            logger.LogWarning(exception, "SEHException when reading curve geometry for element {ElementId}.", element.Id);
            throw new EmptyGeometryException(element.Id.ToString());
        }

        return curves.ToList();
    }

    /// <summary>
    /// Builds domain meshes from one list of mesh parts. Each call uses a new id provider, fresh
    /// synthetic properties and the element's full parameter set, under the document asset.
    /// </summary>
    private IReadOnlyList<DomainMesh> CreateDomainMeshes(
        Element element,
        Revit3DConversionOptions options,
        IReadOnlyList<DomainMeshPart> meshParts)
    {
        var properties = CreateSyntheticExternalProperties(element);

        return DomainMeshFactory.CreateMeshes(
            new UniqueZalsavexObjectIdProvider(Guid.NewGuid()),
            meshParts,
            options.Units.TargetUnit,
            properties,
            properties: element.GetAllParameters(logger),
            parentObjectId: options.DocumentAssetId,
            name: element.GetZalsavexDisplayName());
    }

    /// <summary>
    /// Curves must not be empty: the first branch indexes curves[0], and every caller checks the
    /// count first or passes exactly one curve. A single curve becomes a line or polyline, and
    /// several are merged into one polyline. sameParameterSpace is forwarded to the merge.
    /// </summary>
    private DomainObject CreateDomainCurveObject(
        Element element,
        Revit3DConversionOptions options,
        IReadOnlyList<Curve> curves,
        bool sameParameterSpace)
    {
        var properties = CreateSyntheticExternalProperties(element);
        var parameters = element.GetAllParameters(logger);

        var displayName = element.GetZalsavexDisplayName();

        if (curves.Count <= 1)
        {
            return curves[0].ToDomainLineOrPolyline(
                options.Units,
                Guid.NewGuid(),
                options.DocumentAssetId,
                parameters,
                properties,
                displayName);
        }

        return curves.ToList().MergeCurvesToDomainPolyline(
            options.Units,
            sameParameterSpace,
            Guid.NewGuid(),
            options.DocumentAssetId,
            parameters,
            properties,
            displayName);
    }

    /// <summary>
    /// Starts from the element's external properties for its VersionGuid. When a RevitObjectBase is
    /// present, its ElementId is replaced with the next synthetic id and its Version with a new
    /// Guid, so two exports of the same element carry different ids.
    /// </summary>
    private DomainExternalProperties CreateSyntheticExternalProperties(Element element)
    {
        var properties = GetExternalProperties(element, element.VersionGuid);
        if (properties.RevitObjectBase != null)
        {
            properties.RevitObjectBase.ElementId = syntheticElementIdGenerator.Next();
            properties.RevitObjectBase.Version = Guid.NewGuid();
        }

        return properties;
    }

    /// <summary>
    /// Sets relation and returns true when the element has a bounding box, and returns false
    /// (relation Outside) when it does not. The eight box corners are mapped through toWorld and
    /// their axis-aligned extent is compared with the planes. A rotated link widens the extent: a
    /// unit box turned 45 degrees about Z spans x from -0.707 to 0.707, width 1.414.
    /// </summary>
    private bool TryClassifyElement(
        Element element,
        Transform toWorld,
        IReadOnlyList<Plane> sectionPlanes,
        Dictionary<string, BoundingBoxXYZ> boundingBoxCache,
        out AxisAlignedBoundsSectionClassification relation)
    {
        relation = AxisAlignedBoundsSectionClassification.Outside;

        var bbox = GetOrCacheBoundingBox(element, boundingBoxCache);
        if (bbox is null)
        {
            logger.LogTrace("Bounding box is null for the {ElementId} {TypeName} {ElementName}.", element.Id, element.GetType().Name, element.Name);
            return false;
        }

        // Using the axis-aligned hull of the transformed corners means the test can only
        // over-estimate the element's extent, which may classify an element as Cut instead of
        // Inside or Outside.
        var (worldMin, worldMax) = RevitCroppedGeometryExporter.ComputeAxisAlignedBounds(
            RevitCroppedGeometryExporter.EnumerateBoundingBoxWorldCorners(bbox)
                .Select(corner => toWorld.OfPoint(corner)));

        relation = RevitCroppedGeometryExporter.ClassifyAxisAlignedBoundsAgainstSectionBox(
            worldMin,
            worldMax,
            sectionPlanes);

        return true;
    }

    /// <summary>
    /// Collects the link's elements for the publishing view through the host document and link
    /// instance; the linked document is passed only in Zalsavex2 mode. Subcomponents, spatial
    /// elements other than rooms and spaces, and stairs that belong to multistory stairs are then
    /// removed.
    /// </summary>
    private List<Element> GetElementsForClassification(Document linkedDocument, RevitLinkInstance hostLinkInstance, Revit3DConversionOptions options)
    {
        var elements = elementCollectorService.GetForExtractionFromLinked(
                options.Document,
                options.PublishingView.Id,
                elementFilterProvider.ElementsFilter,
                hostLinkInstance,
                options.IsZalsavex2 ? linkedDocument : null)
            .Where(e => !ShouldSkipForExtractionLike(e))
            .ToList();

        // The type list is built only for this trace line; duplicates are collapsed by ToHashSet.
        logger.LogTrace("Retrieved elements from {LinkDocumentName}, types {TypeNames}.", linkedDocument.PathName, string.Join(", ", elements.Select(e => e.GetType().Name).ToHashSet()));

        return elements;
    }

    /// <summary>
    /// get_BoundingBox(null) asks for the model bounding box, not one tied to a view. A null result
    /// is stored as well, so an element without bounds is queried only once.
    /// </summary>
    private static BoundingBoxXYZ? GetOrCacheBoundingBox(Element element, Dictionary<string, BoundingBoxXYZ> boundingBoxCache)
    {
        var cacheKey = GetElementCacheKey(element);

        if (!boundingBoxCache.TryGetValue(cacheKey, out var bbox))
            bbox = boundingBoxCache[cacheKey] = element.get_BoundingBox(null);

        return bbox;
    }

    /// <summary>
    /// Element ids repeat across documents, so the document hash is placed first; an element 42 in
    /// a document with hash 7 gets the key 7:42.
    /// </summary>
    private static string GetElementCacheKey(Element element)
    {
        return $"{element.Document.GetHashCode()}:{element.Id.ToLong()}";
    }

    /// <summary>
    /// Updates the route counters for non-Outside elements only. ModelCurve and Curves share the
    /// RoutedCurves counter, and Generic uses the default branch.
    /// </summary>
    private static void CountRoute(Element element, AxisAlignedBoundsSectionClassification relation, TraversalStats stats)
    {
        if (relation == AxisAlignedBoundsSectionClassification.Outside)
            return;

        var kind = ResolveRouteKind(element);

        switch (kind)
        {
            case RouteKind.Family:
                stats.RoutedFamily++;
                break;
            case RouteKind.Link:
                stats.RoutedLink++;
                break;
            case RouteKind.Cad:
                stats.RoutedCad++;
                break;
            case RouteKind.Stairs:
                stats.RoutedStairs++;
                break;
            case RouteKind.ModelCurve:
            case RouteKind.Curves:
                stats.RoutedCurves++;
                break;
            default:
                stats.RoutedGeneric++;
                break;
        }
    }

    /// <summary>
    /// Counters filled during the traversal and used only in ConvertCallback's two debug log lines.
    /// </summary>
    private sealed class TraversalStats
    {
        public int Visited { get; set; }
        public int WithBounds { get; set; }
        public int Inside { get; set; }
        public int Outside { get; set; }
        public int Cut { get; set; }

        public int RoutedGeneric { get; set; }
        public int RoutedFamily { get; set; }
        public int RoutedLink { get; set; }
        public int RoutedCad { get; set; }
        public int RoutedStairs { get; set; }
        public int RoutedCurves { get; set; }
    }

    /// <summary>
    /// The first matching pattern wins, so an element is placed in exactly one route; MEP curves,
    /// rebar, trusses and fabric sheets are treated as curve-like, and anything unlisted is
    /// Generic.
    /// </summary>
    private static RouteKind ResolveRouteKind(Element element)
    {
        return element switch
        {
            FamilyInstance => RouteKind.Family,
            RevitLinkInstance => RouteKind.Link,
            ImportInstance => RouteKind.Cad,
            Stairs or MultistoryStairs => RouteKind.Stairs,
            ModelCurve => RouteKind.ModelCurve,
            MEPCurve or Rebar or Truss or FabricSheet or RebarInSystem => RouteKind.Curves,
            _ => RouteKind.Generic
        };
    }

    /// <summary>
    /// Returns true for elements that are exported through another element: family subcomponents
    /// (exported through their super component), stairs that belong to multistory stairs, and
    /// spatial elements that are neither Room nor Space.
    /// </summary>
    private static bool ShouldSkipForExtractionLike(Element element)
    {
        return element switch
        {
            FamilyInstance f => f.SuperComponent != null,
            SpatialElement { } s => s is not (Autodesk.Revit.DB.Architecture.Room or Autodesk.Revit.DB.Mechanical.Space),
            Stairs s => s.MultistoryStairsId != ElementId.InvalidElementId,
            _ => false
        };
    }

    /// <summary>
    /// Creates one cache per document the first time it is needed and returns that same cache on
    /// every later call for that document.
    /// </summary>
    private static GeometryElementCache GetGeometryCache(
        Document document,
        Dictionary<Document, GeometryElementCache> cacheByDocument,
        Options geometryOptions)
    {
        if (cacheByDocument.TryGetValue(document, out var cache))
            return cache;

        return cacheByDocument[document] = new GeometryElementCache(geometryOptions);
    }

    /// <summary>
    /// Export routes chosen by ResolveRouteKind; CountRoute and HandleRoute both switch on it, so a
    /// new value needs a case in each.
    /// </summary>
    private enum RouteKind
    {
        Generic,
        Family,
        Link,
        Cad,
        Stairs,
        ModelCurve,
        Curves
    }
}
