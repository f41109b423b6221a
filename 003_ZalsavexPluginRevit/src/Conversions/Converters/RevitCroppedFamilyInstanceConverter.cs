/*
 * Turns a Revit family instance that a section box crops into domain meshes and asset instances.
 * ConvertCallback takes the referenced family symbol's geometry, places it with the instance's
 * total transform, cuts solids and clips meshes against the section-box planes, and groups the
 * results by material before building domain meshes. It then walks the nested subcomponents
 * recursively and classifies each one by its bounding box. Components that lie outside are
 * dropped, components fully inside become asset instances that point at already-exported assets,
 * and components the box crosses are re-meshed from their own cut geometry. The section planes,
 * the asset lookup and the two output lists are shared by every step and every level of the
 * recursion.
 */
using Autodesk.Revit.DB;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Revit.Conversions.Extensions;
using Zalsavex.Plugin.Revit.Conversions.Exporters;
using Zalsavex.Plugin.Revit.Conversions.Pending;
using Zalsavex.Plugin.Revit.Conversions.Results;
using Zalsavex.Plugin.Revit.Extensions;
using Zalsavex.Plugin.UI.Abstractions;
using System.Collections.Generic;
using System.Linq;
using System;

namespace Zalsavex.Plugin.Revit.Conversions.Converters
{
    internal class RevitCroppedFamilyInstanceConverter(
        RevitSyntheticElementIdGenerator syntheticElementIdGenerator,
        IMainThreadDispatcher mainThreadDispatcher,
        ILogger<RevitCroppedFamilyInstanceConverter> logger)
        : MainThreadConverterBase<RevitCroppedInstanceConversion>(mainThreadDispatcher, logger)
    {
        /// <summary>
        /// Gives the synthetic element ids written into every emitted mesh group and asset
        /// instance; construction fails if no generator is supplied.
        /// </summary>
        private readonly RevitSyntheticElementIdGenerator syntheticElementIdGenerator =
            syntheticElementIdGenerator.ThrowIfNull(nameof(syntheticElementIdGenerator));
        private readonly ILogger logger = logger;

        /// <summary>
        /// ConvertCallback casts the element to FamilyInstance without a check, so this filter is
        /// what keeps that cast from failing.
        /// </summary>
        protected override bool CanConvert(RevitCroppedInstanceConversion pendingConversion) =>
            base.CanConvert(pendingConversion) && pendingConversion.Element is FamilyInstance;

        protected override IConversionResult ConvertCallback(RevitCroppedInstanceConversion pendingConversion)
        {
            // The cast cannot fail because CanConvert only accepts pendings whose element is a
            // FamilyInstance.
            FamilyInstance element = (FamilyInstance)pendingConversion.Element;
            Revit3DConversionOptions conversionOptions = pendingConversion.ConversionOptions;

            // Geometry comes from the symbol named by ReferencedElementId, not from
            // element.Symbol, and it is placed by the element's own total transform below; a
            // non-symbol id stops the conversion with a ConversionException.
            FamilySymbol symbol = conversionOptions.Document.GetElement(pendingConversion.ReferencedElementId) as FamilySymbol
                ?? throw new ConversionException(
                    string.Format("Failed to resolve family symbol by ReferencedElementId={0}.", pendingConversion.ReferencedElementId.ToLong()));
            GeometryElement geometryElement = conversionOptions.GeometryCache.GeometryElement(symbol)
                ?? throw new EmptyGeometryException(symbol.Id.ToString());

            // The planes are built once here and reused for every solid cut, triangle test and
            // bounding-box classification at all nesting depths.
            IReadOnlyList<Plane> sectionPlanes = RevitCroppedGeometryExporter.BuildSectionBoxPlanes(pendingConversion.SectionBox);
            // Buckets exported meshes by material id, and InvalidElementId can be a key when
            // neither a face nor its solid carries a material.
            Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial = [];
            List<DomainObject> domainMeshes = [];
            List<DomainObject> domainInstances = [];

            logger.LogDebug(
                "Cropped family conversion started. RootInstanceId={RootInstanceId}, ReferencedSymbolId={ReferencedSymbolId}, AssetLookupSize={AssetLookupSize}.",
                element.Id.ToLong(),
                pendingConversion.ReferencedElementId.ToLong(),
                pendingConversion.AssetIdLookup.Count);

            CollectRawCroppedMeshes(geometryElement, element.GetTotalTransform(), sectionPlanes, conversionOptions, meshesByMaterial);
            // Root meshes carry the pending conversion's Version, while meshes from cut
            // subcomponents get a fresh Guid per subcomponent.
            AddDomainMeshes(meshesByMaterial, element, pendingConversion.ReferencedElementId, conversionOptions, pendingConversion.Version, domainMeshes);

            // The root symbol's asset id, found under the document scope, becomes the scope key
            // for looking up first-level subcomponents; on a miss only the root's own cropped
            // meshes are emitted.
            if (!TryResolveSymbolScopeAssetId(
                pendingConversion.AssetIdLookup,
                conversionOptions,
                pendingConversion.ReferencedElementId,
                out Guid symbolScopeAssetId))
            {
                logger.LogWarning(
                    "Cropped family conversion: no asset lookup for root symbol {SymbolId} under document scope {DocumentScopeId}; subcomponents will be skipped.",
                    pendingConversion.ReferencedElementId.ToLong(),
                    conversionOptions.DocumentAssetId);
            }
            else
            {
                ProcessFamilySubComponents(
                    element,
                    pendingConversion.SectionBox,
                    sectionPlanes,
                    pendingConversion.AssetIdLookup,
                    conversionOptions,
                    domainMeshes,
                    domainInstances,
                    symbolScopeAssetId,
                    depth: 0);
            }

            // The empty check runs after subcomponents, so a root whose own geometry is cropped
            // away still succeeds if any subcomponent produced output.
            if (domainMeshes.Count == 0 && domainInstances.Count == 0)
                throw new EmptyGeometryException(element.Id.ToString());

            logger.LogDebug(
                "Cropped family conversion finished. RootInstanceId={RootInstanceId}, DomainMeshes={DomainMeshesCount}, CreatedAssetInstances={CreatedAssetInstancesCount}.",
                element.Id.ToLong(),
                domainMeshes.Count,
                domainInstances.Count);

            // Meshes come first and asset instances after them, in the order they were produced.
            List<DomainObject> domainObjects = new(domainMeshes.Count + domainInstances.Count);
            domainObjects.AddRange(domainMeshes);
            domainObjects.AddRange(domainInstances);

            foreach (DomainObject domainObject in domainObjects)
            {
                // Each object, mesh or instance, is linked to the parent model before it is
                // wrapped in the result.
                conversionOptions.AssignParentModel(domainObject);
            }

            return new RevitElementConversionResult(
                pendingConversion.OrderNumber,
                element,
                new DomainObjects(domainObjects),
                pendingConversion.ChangeType);
        }

        /// <summary>
        /// Looks up the document-level entry for a symbol with the key (DocumentAssetId, Symbol,
        /// symbol id as long); the found Guid identifies the asset that scopes that symbol's nested
        /// components.
        /// </summary>
        private static bool TryResolveSymbolScopeAssetId(
            IReadOnlyDictionary<(Guid, AssetLookupKind, long), Guid> assetLookup,
            Revit3DConversionOptions options,
            ElementId symbolId,
            out Guid scopeAssetId)
        {
            return assetLookup.TryGetValue(
                (options.DocumentAssetId, AssetLookupKind.Symbol, symbolId.ToLong()),
                out scopeAssetId);
        }

        /// <summary>
        /// Walks one level of subcomponents and recurses into each kept child, passing that child's
        /// asset id as the lookup scope for its own children. For example, root scope A finds child
        /// symbol 200 as asset B, and the grandchildren of that child are then looked up under B.
        /// Depth only feeds the log, and recursion ends when GetSubComponentIds returns none.
        /// </summary>
        private void ProcessFamilySubComponents(
            FamilyInstance rootInstance,
            RevitSectionBoxInfo sectionBoxInfo,
            IReadOnlyList<Plane> sectionPlanes,
            IReadOnlyDictionary<(Guid, AssetLookupKind, long), Guid> assetLookup,
            Revit3DConversionOptions options,
            List<DomainObject> domainMeshes,
            List<DomainObject> domainInstances,
            Guid parentSymbolScopeAssetId,
            int depth)
        {
            ICollection<ElementId> subComponentIds = rootInstance.GetSubComponentIds();
            logger.LogDebug(
                "Processing subcomponents. ParentInstanceId={ParentInstanceId}, Depth={Depth}, LookupScopeId={LookupScopeId}, SubComponentCount={SubComponentCount}.",
                rootInstance.Id.ToLong(),
                depth,
                parentSymbolScopeAssetId,
                subComponentIds.Count);

            foreach (ElementId subComponentId in subComponentIds)
            {
                // Ids that don't resolve to a FamilyInstance are skipped, together with everything
                // nested under them.
                if (options.Document.GetElement(subComponentId) is not FamilyInstance subComponent)
                {
                    logger.LogDebug("Skipping subcomponent id {SubComponentId}: element is not FamilyInstance.", subComponentId.ToLong());
                    continue;
                }

                // GetRealSymbol falls back to the instance's symbol, so realSymbolId and
                // instanceSymbolId differ only when the instance's geometry comes from another
                // symbol.
                FamilySymbol realSymbol = GetRealSymbol(subComponent, options.GeometryCache);
                ElementId realSymbolId = realSymbol?.Id ?? subComponent.Symbol.Id;
                ElementId instanceSymbolId = subComponent.Symbol.Id;

                // The lookup tries the real symbol first and then the instance symbol only when
                // the two differ. With real 200 and instance 100, it tries 200, then 100. With
                // both equal to 100, one miss skips the component.
                if (!TryGetComponentAssetId(assetLookup, parentSymbolScopeAssetId, realSymbolId, out Guid componentAssetId))
                {
                    if (instanceSymbolId == realSymbolId
                        || !TryGetComponentAssetId(assetLookup, parentSymbolScopeAssetId, instanceSymbolId, out componentAssetId))
                    {
                        logger.LogDebug(
                            "Skipping subcomponent id {SubComponentId}: missing asset lookup for symbol {SymbolId} (fallback {FallbackSymbolId}) in scope {ScopeAssetId}.",
                            subComponent.Id.ToLong(),
                            realSymbolId.ToLong(),
                            instanceSymbolId.ToLong(),
                            parentSymbolScopeAssetId);
                        // A missing asset also skips recursion, because the children would have no
                        // scope to be looked up in.
                        continue;
                    }
                }

                AxisAlignedBoundsSectionClassification relation = ClassifyFamilyInstance(subComponent, sectionPlanes, options);
                logger.LogDebug(
                    "Subcomponent classified. InstanceId={SubComponentId}, SymbolId={SymbolId}, Relation={Relation}.",
                    subComponent.Id.ToLong(),
                    realSymbolId.ToLong(),
                    relation);
                // Outside components are skipped before the recursive call, so nothing nested
                // under them is visited.
                if (relation == AxisAlignedBoundsSectionClassification.Outside)
                    continue;

                if (relation == AxisAlignedBoundsSectionClassification.Inside)
                {
                    // A fully inside component is emitted only as a reference to its existing
                    // asset, with no mesh of its own.
                    domainInstances.Add(CreateInsideComponentInstance(componentAssetId, realSymbolId, subComponent, options));
                }
                else
                {
                    // Crossed components need real geometry; when realSymbol is null or the cache
                    // yields nothing, the component adds no mesh but its children are still
                    // processed.
                    GeometryElement subComponentGeometry = realSymbol != null
                        ? options.GeometryCache.GeometryElement(realSymbol)
                        : null;

                    if (subComponentGeometry != null)
                    {
                        Dictionary<ElementId, List<MeshGeometry>> subComponentMeshesByMaterial = [];
                        CollectRawCroppedMeshes(subComponentGeometry, subComponent.GetTotalTransform(), sectionPlanes, options, subComponentMeshesByMaterial);
                        // Cut subcomponent meshes are attributed to rootInstance, taking its
                        // parameters and display name, and use realSymbolId only for logging.
                        AddDomainMeshes(
                            subComponentMeshesByMaterial,
                            rootInstance,
                            realSymbolId,
                            options,
                            Guid.NewGuid(),
                            domainMeshes);
                    }
                    else
                    {
                        logger.LogDebug(
                            "Cut subcomponent geometry is null. InstanceId={SubComponentId}, SymbolId={SymbolId}.",
                            subComponent.Id.ToLong(),
                            realSymbolId.ToLong());
                    }
                }

                // Recursion runs for both inside and crossed components, with componentAssetId as
                // the new lookup scope.
                ProcessFamilySubComponents(
                    subComponent,
                    sectionBoxInfo,
                    sectionPlanes,
                    assetLookup,
                    options,
                    domainMeshes,
                    domainInstances,
                    componentAssetId,
                    depth + 1);
            }
        }

        /// <summary>
        /// Flattens a geometry tree into per-material meshes that are already cropped. Nested
        /// GeometryInstances recurse with the parent transform multiplied by the instance
        /// transform, so symbol-space points reach model space. Any geometry other than solids,
        /// meshes and instances, such as curves, is ignored.
        /// </summary>
        private static void CollectRawCroppedMeshes(
            GeometryElement geometry,
            Transform transform,
            IReadOnlyList<Plane> sectionPlanes,
            Revit3DConversionOptions options,
            Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial)
        {
            foreach (GeometryObject geometryObject in geometry)
            {
                switch (geometryObject)
                {
                    case Solid solid:
                        // The solid is moved into model space before cutting because the section
                        // planes are expressed in model coordinates.
                        Solid transformedSolid = SolidUtils.CreateTransformed(solid, transform);
                        // The fallback is taken from the whole transformed solid before the cut;
                        // cut faces that report InvalidElementId receive it in AddSolidMeshes.
                        ElementId fallbackMaterialId = GetFallbackMaterialId(transformedSolid);
                        AddSolidMeshes(
                            RevitCroppedGeometryExporter.CutSolidBySectionBox(transformedSolid, sectionPlanes),
                            fallbackMaterialId,
                            options,
                            meshesByMaterial);
                        break;
                    case Mesh mesh:
                        AddClippedMesh(mesh, transform, sectionPlanes, options, meshesByMaterial);
                        break;
                    case GeometryInstance geometryInstance:
                        Transform instTransform = transform.Multiply(geometryInstance.Transform);
                        GeometryElement instanceSymbolGeometry = geometryInstance.GetSymbolGeometry();
                        if (instanceSymbolGeometry != null)
                            CollectRawCroppedMeshes(instanceSymbolGeometry, instTransform, sectionPlanes, options, meshesByMaterial);
                        break;
                }
            }
        }

        /// <summary>
        /// Exports each face of a cut solid as its own MeshGeometry under the face's material or
        /// the fallback; a null solid means the cut left nothing.
        /// </summary>
        private static void AddSolidMeshes(
            Solid solid,
            ElementId fallbackMaterialId,
            Revit3DConversionOptions options,
            Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial)
        {
            if (solid == null)
                return;

            foreach (Face face in solid.Faces)
            {
                // Faces are scaled by ToAlmetiaScale during export, and exports that return null
                // or have no faces are dropped.
                MeshGeometry meshGeometry = GeometryExporter.Export(face, options.Units.ToAlmetiaScale, options.MeshQuality);
                if (meshGeometry == null || meshGeometry.Faces.Count == 0)
                    continue;

                ElementId materialId = face.MaterialElementId == ElementId.InvalidElementId
                    ? fallbackMaterialId
                    : face.MaterialElementId;

                if (!meshesByMaterial.TryGetValue(materialId, out List<MeshGeometry> meshes))
                {
                    meshes = [];
                    meshesByMaterial[materialId] = meshes;
                }

                meshes.Add(meshGeometry);
            }
        }

        /// <summary>
        /// Clips a Revit mesh triangle by triangle. A triangle is kept whole if any of its vertices
        /// lies inside the box, and it is never split. All kept triangles go into one MeshGeometry
        /// filed under the mesh's single material id.
        /// </summary>
        private static void AddClippedMesh(
            Mesh revitMesh,
            Transform transform,
            IReadOnlyList<Plane> sectionPlanes,
            Revit3DConversionOptions options,
            Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial)
        {
            MeshGeometry meshGeometry = new();
            double scaleFactor = options.Units.ToAlmetiaScale;

            for (int i = 0; i < revitMesh.NumTriangles; i++)
            {
                MeshTriangle triangle = revitMesh.get_Triangle(i);
                if (triangle == null)
                    continue;

                // Vertices are transformed to model space before the inside test, so the test
                // matches the plane coordinates.
                XYZ v1 = transform.OfPoint(triangle.get_Vertex(0));
                XYZ v2 = transform.OfPoint(triangle.get_Vertex(1));
                XYZ v3 = transform.OfPoint(triangle.get_Vertex(2));

                bool isInside =
                    RevitCroppedGeometryExporter.IsPointInsideSectionBox(v1, sectionPlanes)
                    || RevitCroppedGeometryExporter.IsPointInsideSectionBox(v2, sectionPlanes)
                    || RevitCroppedGeometryExporter.IsPointInsideSectionBox(v3, sectionPlanes);

                if (!isInside)
                    continue;

                // Vertices are stored flat as x,y,z with three unshared vertices per kept
                // triangle, so the offset is the vertex count. For the second kept triangle, 9
                // doubles give offset 3, and the face entry becomes 3, 3, 4, 5.
                int vertexOffset = meshGeometry.Vertices.Count / 3;

                meshGeometry.Vertices.AddRange([v1.X * scaleFactor, v1.Y * scaleFactor, v1.Z * scaleFactor]);
                meshGeometry.Vertices.AddRange([v2.X * scaleFactor, v2.Y * scaleFactor, v2.Z * scaleFactor]);
                meshGeometry.Vertices.AddRange([v3.X * scaleFactor, v3.Y * scaleFactor, v3.Z * scaleFactor]);

                // Each face is written as a vertex count (3) followed by its three vertex indices.
                meshGeometry.Faces.AddRange([3, vertexOffset, vertexOffset + 1, vertexOffset + 2]);
            }

            // When no triangle touches the box, no empty mesh is added to the dictionary.
            if (meshGeometry.Faces.Count == 0)
                return;

            if (!meshesByMaterial.TryGetValue(revitMesh.MaterialElementId, out List<MeshGeometry> meshes))
            {
                meshes = [];
                meshesByMaterial[revitMesh.MaterialElementId] = meshes;
            }

            meshes.Add(meshGeometry);
        }

        /// <summary>
        /// Returns the material of the first face, in enumeration order, that has one, or
        /// InvalidElementId when no face does.
        /// </summary>
        private static ElementId GetFallbackMaterialId(Solid solid)
        {
            foreach (Face face in solid.Faces)
            {
                if (face.MaterialElementId != ElementId.InvalidElementId)
                    return face.MaterialElementId;
            }

            return ElementId.InvalidElementId;
        }

        /// <summary>
        /// Scoped lookup key (parent asset, Symbol, symbol id as long); the same symbol can map to
        /// different assets under different parent scopes.
        /// </summary>
        private static bool TryGetComponentAssetId(
            IReadOnlyDictionary<(Guid, AssetLookupKind, long), Guid> assetLookup,
            Guid scopeAssetId,
            ElementId symbolId,
            out Guid assetId)
        {
            return assetLookup.TryGetValue(
                (scopeAssetId, AssetLookupKind.Symbol, symbolId.ToLong()),
                out assetId);
        }

        private FamilySymbol GetRealSymbol(FamilyInstance instance, GeometryElementCache geometryElementCache)
        {
            // GetRealSymbolId may give an id that isn't a FamilySymbol; in that case the
            // instance's own symbol is used.
            ElementId realSymbolId = instance.GetRealSymbolId(geometryElementCache, logger);
            return instance.Document.GetElement(realSymbolId) as FamilySymbol ?? instance.Symbol;
        }

        private static AxisAlignedBoundsSectionClassification ClassifyFamilyInstance(
            FamilyInstance instance,
            IReadOnlyList<Plane> sectionPlanes,
            Revit3DConversionOptions options)
        {
            // The model-wide bounding box (null view) is tried first, then the publishing view's
            // box; an instance with neither is treated as Outside and skipped with its children.
            BoundingBoxXYZ bbox = instance.get_BoundingBox(null) ?? instance.get_BoundingBox(options.PublishingView);
            if (bbox == null)
                return AxisAlignedBoundsSectionClassification.Outside;

            // Both corners are mapped through the box transform and re-sorted per axis so that min
            // never exceeds max. For example, p1.X=5 and p2.X=2 give min.X=2 and max.X=5.
            XYZ p1 = bbox.Transform.OfPoint(bbox.Min);
            XYZ p2 = bbox.Transform.OfPoint(bbox.Max);
            XYZ min = new(Math.Min(p1.X, p2.X), Math.Min(p1.Y, p2.Y), Math.Min(p1.Z, p2.Z));
            XYZ max = new(Math.Max(p1.X, p2.X), Math.Max(p1.Y, p2.Y), Math.Max(p1.Z, p2.Z));

            return RevitCroppedGeometryExporter.ClassifyAxisAlignedBoundsAgainstSectionBox(min, max, sectionPlanes);
        }

        /// <summary>
        /// Builds an asset instance that references an existing asset by id and places it with the
        /// subcomponent's total transform in target scale. The instance gets a fresh object id, a
        /// synthetic element id, a new version and the geometry symbol id, and it is parented to
        /// the document asset.
        /// </summary>
        private DomainAssetInstance CreateInsideComponentInstance(
            Guid assetId,
            ElementId symbolId,
            FamilyInstance subComponent,
            Revit3DConversionOptions options)
        {
            Transform transform = subComponent.GetTotalTransform();
            Guid instanceId = Guid.NewGuid();

            DomainExternalProperties extProps = new()
            {
                RevitObjectBase = new DomainRevitObjectBaseData
                {
                    ElementId = syntheticElementIdGenerator.Next(),
                    Version = Guid.NewGuid()
                },
                RevitSymbolMetadata = new DomainRevitSymbolMetadataData
                {
                    GeometrySymbolId = symbolId.ToLong()
                }
            };

            return new DomainAssetInstance
            {
                ObjectId = instanceId,
                ReferenceAssetId = assetId,
                Name = "CroppedFamilyComponent",
                ParentObjectId = options.DocumentAssetId,
                TransformationMatrix = transform.ToTransformationMatrix(options.Units.ToAlmetiaScale),
                ExternalProperties = extProps
            };
        }

        /// <summary>
        /// Converts the material buckets into domain meshes, one batch per material group. Each
        /// group gets its own external properties with a new synthetic element id and version, plus
        /// a new object-id provider. Every group shares rootInstance's parameters and display name.
        /// </summary>
        private void AddDomainMeshes(
            Dictionary<ElementId, List<MeshGeometry>> meshesByMaterial,
            FamilyInstance rootInstance,
            ElementId symbolId,
            Revit3DConversionOptions options,
            Guid version,
            List<DomainObject> domainMeshes)
        {
            List<List<DomainMeshPart>> meshParts = GeometryExporter.ToPerMaterialMeshParts(meshesByMaterial, options.Document);
            // An empty result is logged and leaves domainMeshes unchanged; the caller decides
            // whether the whole conversion is empty.
            if (meshParts.Count == 0)
            {
                logger.LogDebug(
                    "No meshes to export. RootInstanceId={RootInstanceId}, SymbolId={SymbolId}.",
                    rootInstance.Id.ToLong(),
                    symbolId.ToLong());
                return;
            }

            Dictionary<string, string> parameters = rootInstance.GetAllParameters(logger);

            foreach (List<DomainMeshPart> materialParts in meshParts)
            {
                DomainExternalProperties externalProperties = GetExternalProperties(rootInstance, version);
                // When RevitObjectBase exists, the version passed in is replaced by a new Guid,
                // and each group gets a distinct synthetic id.
                if (externalProperties.RevitObjectBase != null)
                {
                    externalProperties.RevitObjectBase.ElementId = syntheticElementIdGenerator.Next();
                    externalProperties.RevitObjectBase.Version = Guid.NewGuid();
                }

                IReadOnlyList<DomainMesh> meshes = DomainMeshFactory.CreateMeshes(
                    new UniqueZalsavexObjectIdProvider(Guid.NewGuid()),
                    materialParts,
                    options.Units.TargetUnit,
                    externalProperties,
                    sourceProperties: null,
                    parameters,
                    options.DocumentAssetId,
                    rootInstance.GetZalsavexDisplayName());

                domainMeshes.AddRange(meshes);
            }
        }
    }
}
