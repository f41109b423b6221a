/*
 * Converts a core-model Almetia object into its JSON-model counterpart, recursing through child
 * objects and referenced objects. A single Convert method first resolves the object's id and
 * source information. It then picks a case by runtime type to build the matching JSON object, and
 * afterwards fills in shared traits through paired interface checks: audit fields, thumbnails,
 * representations, view references, visibility and display settings. Children are converted with
 * the parent's resolved id as their container id, so the parent link flows downward through the
 * tree. Unknown types raise a converter exception, and a null input yields null at every level of
 * the recursion.
 */
namespace Almetia.Core.Serialization.Json.Converter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Almetia.Core.Model;

    using CoreAssets = Almetia.Core.Model.Assets;
    using CoreGeometry = Almetia.Core.Model.Geometry;
    using CoreMath = Almetia.Core.Model.Math;
    using JsonAssets = Almetia.Core.Serialization.Json.Model.Assets;
    using JsonGeometry = Almetia.Core.Serialization.Json.Model.Geometry;
    using JsonMath = Almetia.Core.Serialization.Json.Model.Math;

    public static partial class AlmetiaObjectConverter
    {
        /// <summary>
        /// Builds the JSON form of coreObj. When almetiaObjectId is set and non-empty it replaces
        /// the object's own id. containerId replaces the parent link in most cases, and
        /// modifiedTimestamp replaces the core ModifiedTimestamp in the audit fields. Nested calls
        /// pass null for the id so each nested object resolves its own, and they pass a container
        /// id so the parent link is set from outside.
        /// </summary>
        public static Model.IAlmetiaObject Convert(Core.Model.IAlmetiaObject coreObj, Guid? almetiaObjectId = null, Guid? containerId = null, DateTime? modifiedTimestamp = null)
        {
            // Returning null before any type check lets every recursive call below pass a possibly
            // null child, comment target, camera target or reference straight in, without guarding
            // it first.
            if (coreObj == null)
            {
                return null;
            }

            // Each matching case assigns this, and the default case throws. It is still checked
            // for null after the switch, in case the case helper returned nothing.
            Model.IAlmetiaObject obj = null;
            // Guid.Empty counts as "no id", so a caller cannot force an empty id onto a known
            // object. Objects that are not IKnownAlmetiaObject keep a null id here.
            if (almetiaObjectId == null || almetiaObjectId == Guid.Empty)
            {
                // Example: a caller passes Guid.Empty for an IKnownAlmetiaObject whose ObjectId is
                // X. The check above treats the empty id as unset, so X is used. Had the caller
                // passed Y, Y would be kept and X ignored.
                if (coreObj is Core.Model.IKnownAlmetiaObject knownObject)
                {
                    almetiaObjectId = knownObject.ObjectId;
                }
            }

            // Both stay null when the object has neither SourceProperties on the base type nor
            // IExternalObject source info. If the resolved id is also null, that triggers the
            // container reset below.
            string sourceId = null;
            uint? sourceToolId = null;
            // Source info from AAlmetiaObjectBase takes precedence. GetSourceInfo on
            // IExternalObject is consulted only when the object is not that base type or has no
            // SourceProperties.
            if (coreObj is Core.Model.AAlmetiaObjectBase aambrObjectBase &&
                aambrObjectBase.SourceProperties != null)
            {
                // The source id and source system are read from the same SourceProperties
                // instance, so they always describe one source.
                sourceId = aambrObjectBase.SourceProperties.SourceId;
                // The source system is carried as a nullable unsigned number, which is the shape
                // the JSON model and ApplySourceProperties expect.
                sourceToolId = (uint?)aambrObjectBase.SourceProperties.SourceSystem;
            }
            else if (coreObj is Core.Model.IExternalObject externalObject)
            {
                // The tuple from GetSourceInfo is unpacked into temporaries and then cast, so this
                // branch ends in the same types as the base-type branch.
                var (tempSourceId, tempSourceToolId) = externalObject.GetSourceInfo();
                sourceId = tempSourceId;
                sourceToolId = (uint?)tempSourceToolId;
            }

            // An object with neither a Almetia id nor a source id has no identity to attach to a
            // parent. Its parent link is dropped, and the override is cleared with it, so the
            // cases below that fall back to their own ContainerId use that instead.
            if (almetiaObjectId == null && sourceId == null)
            {
                containerId = null;
            }

            // Converted once and shared by whichever case matches. Every JSON object therefore
            // receives the same converted external properties, or null when the core object has
            // none.
            var externalProperties = coreObj.ExternalProperties != null
                ? ExternalPropertiesConverter.Convert(coreObj.ExternalProperties) : null;
            // Cases are tested from top to bottom and the first matching pattern wins. An object
            // that satisfies several patterns takes the earliest one, so reordering cases changes
            // which JSON type is produced. Each case passes its new object, the resolved source id
            // and tool id, and the core SourceProperties to ApplySourceProperties, and stores its
            // return value in obj.
            switch (coreObj)
            {
                // The nested Asset is converted with its own ObjectId passed explicitly but with
                // no container id, so it is not linked under this instance. The converted
                // Transform is kept only if it is a Model.Math.Transform, otherwise it becomes
                // null. The parent link prefers the override and falls back to the instance's
                // ContainerId. Styles are converted item by item, and a null Styles stays null.
                case Core.Model.Assets.IAssetInstance assetInstance:
                    obj = ApplySourceProperties(new Model.Assets.AssetInstance
                    {
                        Asset = Convert(
                                assetInstance.Asset,
                                (assetInstance.Asset as Core.Model.IKnownAlmetiaObject)?.ObjectId),
                        Transform =
                        Convert(
                                assetInstance.Transform) as Model.Math.Transform,
                        Plane = assetInstance.Plane,
                        AlmetiaObjectId = almetiaObjectId,
                        Name = assetInstance.Name,
                        ParentObjectId = containerId ?? assetInstance.ContainerId,
                        Properties = assetInstance.Properties,
                        TransformationMatrix = assetInstance.TransformationMatrix?.ToList(),
                        Order = assetInstance.Order,
                        Width = assetInstance.Width,
                        Height = assetInstance.Height,
                        Styles = assetInstance.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, assetInstance.SourceProperties);
                    break;
                // Each child is converted with a null id, so it resolves its own id, and with the
                // board's resolved id as its container, so it points back at this board. A missing
                // child collection becomes an empty list rather than null. The board's own parent
                // link takes only the override and has no ContainerId fallback.
                case Core.Model.Board board:
                    obj = ApplySourceProperties(new Model.Board
                    {
                        Dimensionality = (int?)board.Dimensionality,
                        Name = board.Name,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = board.ContainedAlmetiaObjects?.Select(o => Convert(o, almetiaObjectId:null, containerId: almetiaObjectId)).ToList() ?? new List<Model.IAlmetiaObject>(),
                        ParentObjectId = containerId,
                        Properties = board.Properties,
                        TransformationMatrix = board.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                        HomeViewId = board.HomeViewId,
                    }, sourceId, sourceToolId, board.SourceProperties);
                    break;
                // Uses the same child pattern as the board: children get this set's resolved id as
                // their container, and a null collection becomes an empty list.
                // ContainedInstanceAssetIds is copied into a new list, or stays null when absent.
                case Core.Model.Assets.SheetSet sheetSet:
                    obj = ApplySourceProperties(new Model.Assets.SheetSet
                    {
                        Name = sheetSet.Name,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects =
                            sheetSet.ContainedAlmetiaObjects?.Select(o =>
                                    Convert(o, almetiaObjectId: null, containerId: almetiaObjectId)).ToList() ?? new List<Model.IAlmetiaObject>(),
                        ContainedInstanceAssetIds = sheetSet.ContainedInstanceAssetIds?.ToList(),
                        ParentObjectId = containerId,
                        Properties = sheetSet.Properties,
                        TransformationMatrix = sheetSet.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, sheetSet.SourceProperties);
                    break;
                // Mirrors the sheet set. Children are linked to this asset's resolved id, an
                // absent collection yields an empty list, and the parent link comes only from the
                // override.
                case Core.Model.Assets.ThreeDModelDynamicAsset
                    threeDAsset:
                    obj = ApplySourceProperties(new Model.Assets.ThreeDModelDynamicAsset
                    {
                        Name = threeDAsset.Name,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects =
                            threeDAsset.ContainedAlmetiaObjects?.Select(o =>
                                    Convert(o, almetiaObjectId: null, containerId: almetiaObjectId)).ToList() ?? new List<Model.IAlmetiaObject>(),
                        ContainedInstanceAssetIds = threeDAsset.ContainedInstanceAssetIds?.ToList(),
                        ParentObjectId = containerId,
                        Properties = threeDAsset.Properties,
                        TransformationMatrix = threeDAsset.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, threeDAsset.SourceProperties);
                    break;
                // Unlike the board and the sheet set, a null collection and an empty collection
                // both give null here rather than an empty list. For example, a sheet with zero
                // children sends AlmetiaObjects as null. The MIME type goes through ToMimeType and
                // is stored as an unsigned short.
                case CoreAssets.Sheet sheet:
                    obj = ApplySourceProperties(new JsonAssets.Sheet
                    {
                        ImageType = (ushort)sheet.MimeType.ToMimeType(),
                        Name = sheet.Name,
                        Height = sheet.Height,
                        Width = sheet.Width,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = sheet.ContainedAlmetiaObjects != null &&
                            sheet.ContainedAlmetiaObjects.Any() ?
                                    sheet.ContainedAlmetiaObjects.Select(o =>
                                    Convert(o, almetiaObjectId: null, containerId: almetiaObjectId)).ToList() : null,
                        ContainedInstanceAssetIds = sheet.ContainedInstanceAssetIds?.ToList(),
                        ParentObjectId = containerId,
                        Properties = sheet.Properties,
                        TransformationMatrix = sheet.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, sheet.SourceProperties);
                    break;
                // Same shape as the sheet, with Scale added. A view asset with no children sends
                // null AlmetiaObjects, and the parent link comes only from the override.
                case CoreAssets.ViewAsset viewAsset:
                    obj = ApplySourceProperties(new JsonAssets.ViewAsset
                    {
                        ImageType = (ushort)viewAsset.MimeType.ToMimeType(),
                        Name = viewAsset.Name,
                        Height = viewAsset.Height,
                        Width = viewAsset.Width,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = viewAsset.ContainedAlmetiaObjects != null &&
                            viewAsset.ContainedAlmetiaObjects.Any() ?
                                    viewAsset.ContainedAlmetiaObjects.Select(o =>
                                    Convert(o, almetiaObjectId: null, containerId: almetiaObjectId)).ToList() : null,
                        ContainedInstanceAssetIds = viewAsset.ContainedInstanceAssetIds?.ToList(),
                        Scale = viewAsset.Scale,
                        ParentObjectId = containerId,
                        Properties = viewAsset.Properties,
                        TransformationMatrix = viewAsset.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, viewAsset.SourceProperties);
                    break;
                // The generation metadata, including input objects, input and output properties
                // and the source reference, is copied as is. Children are converted only when
                // there is at least one. This case comes before StaticAsset, so it is tried first.
                case CoreAssets.GeneratedStaticAsset generatedStaticAsset:
                    obj = ApplySourceProperties(new JsonAssets.GeneratedStaticAsset
                    {
                        GeneratingService = generatedStaticAsset.GeneratingService,
                        GeneratingChangesetId = generatedStaticAsset.GeneratingChangesetId,
                        GeneratingInputObjects = generatedStaticAsset.GeneratingInputObjects,
                        GeneratingInputProperties = generatedStaticAsset.GeneratingInputProperties,
                        GeneratedOutputProperties =
                            generatedStaticAsset.GeneratedOutputProperties,
                        SourceReferenceObject = generatedStaticAsset.SourceReferenceObject,
                        ImageType = (ushort)generatedStaticAsset.MimeType.ToMimeType(),
                        Name = generatedStaticAsset.Name,
                        Height = generatedStaticAsset.Height,
                        Width = generatedStaticAsset.Width,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = generatedStaticAsset.ContainedAlmetiaObjects != null &&
                            generatedStaticAsset.ContainedAlmetiaObjects.Any() ?
                                    generatedStaticAsset.ContainedAlmetiaObjects.Select(o =>
                                    Convert(o, almetiaObjectId: null, containerId: almetiaObjectId)).ToList() : null,
                        ContainedInstanceAssetIds =
                            generatedStaticAsset.ContainedInstanceAssetIds?.ToList(),
                        ParentObjectId = containerId,
                        Properties = generatedStaticAsset.Properties,
                        TransformationMatrix =
                            generatedStaticAsset.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, generatedStaticAsset.SourceProperties);
                    break;
                // X, Y and ZRotation are written as zero in this case rather than read from the
                // core object, so any placement travels through TransformationMatrix. Children
                // follow the sheet rule and become null when there are none.
                case CoreAssets.StaticAsset staticAsset:
                    obj = ApplySourceProperties(new JsonAssets.StaticAsset
                    {
                        X = 0.0,
                        Y = 0.0,
                        ZRotation = 0.0,
                        ImageType = (ushort)staticAsset.MimeType.ToMimeType(),
                        Name = staticAsset.Name,
                        Height = staticAsset.Height,
                        Width = staticAsset.Width,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = staticAsset.ContainedAlmetiaObjects != null &&
                            staticAsset.ContainedAlmetiaObjects.Any() ?
                                    staticAsset.ContainedAlmetiaObjects.Select(o =>
                                    Convert(o, almetiaObjectId: null, containerId: almetiaObjectId)).ToList() : null,
                        ContainedInstanceAssetIds = staticAsset.ContainedInstanceAssetIds?.ToList(),
                        ParentObjectId = containerId,
                        Properties = staticAsset.Properties,
                        TransformationMatrix = staticAsset.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, staticAsset.SourceProperties);
                    break;
                // Children get this sketch's resolved id as their container, and an absent
                // collection becomes an empty list. This case sets no ParentObjectId on the JSON
                // sketch.
                case CoreAssets.Sketch sketch:
                    obj = ApplySourceProperties(new JsonAssets.Sketch
                    {
                        Name = sketch.Name,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects =
                            sketch.ContainedAlmetiaObjects?.Select(o =>
                                Convert(o, almetiaObjectId: null, containerId: almetiaObjectId)).ToList() ?? new List<Model.IAlmetiaObject>(),
                        Properties = sketch.Properties,
                        TransformationMatrix = sketch.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, sketch.SourceProperties);
                    break;
                // A frame reads its children from AlmetiaObjects rather than
                // ContainedAlmetiaObjects. It links them to the frame's resolved id and uses an
                // empty list when there are none. The frame's own parent falls back to its
                // ContainerId when no override is given.
                case Core.Model.Frame frame:
                    obj = ApplySourceProperties(new Model.Frame
                    {
                        Name = frame.Name,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = frame.AlmetiaObjects?.Select(o => Convert(o, almetiaObjectId: null, containerId: almetiaObjectId)).ToList() ?? new List<Model.IAlmetiaObject>(),
                        Width = frame.Width,
                        Height = frame.Height,
                        Plane = frame.Plane,
                        ParentObjectId = containerId ?? frame.ContainerId,
                        Properties = frame.Properties,
                        TransformationMatrix = frame.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, frame.SourceProperties);
                    break;
                // Properties is copied into a new dictionary that leaves out every key starting
                // with "almetia". Both this copy and the name lookup read view.Properties, so a
                // view reaching this case needs a non-null properties bag. Camera data, target and
                // a fallback matrix are added later by the IViewer block.
                case Core.Model.AlmetiaView view:
                    // The display name is read from the properties bag under the ViewName key; a
                    // view whose properties lack that key gets no name.
                    obj = ApplySourceProperties(new Model.View
                    {
                        Name = view.Properties.GetValueOrDefault(ViewName),
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = containerId ?? view.ContainerId,
                        GalleryOrder = view.GalleryOrder,
                        Properties =
                            view.Properties.Where(x => !x.Key.StartsWith("almetia")).ToDictionary(
                                x => x.Key,
                                x => x.Value),
                        TransformationMatrix = view.TransformationMatrix?.ToList(),
                        Snapshot = view.Snapshot,
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, view.SourceProperties);
                    break;
                // Scale and Bounds are carried across unchanged. The parent link falls back to the
                // viewport's ContainerId.
                case Core.Model.Viewport viewport:
                    obj = ApplySourceProperties(new Model.Viewport
                    {
                        Name = viewport.Name,
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = containerId ?? viewport.ContainerId,
                        Properties = viewport.Properties,
                        TransformationMatrix = viewport.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                        Scale = viewport.Scale,
                        Bounds = viewport.Bounds,
                    }, sourceId, sourceToolId, viewport.SourceProperties);
                    break;
                // Only ids, the parent link, properties, matrix and external properties are mapped
                // for the symbol. Its parent falls back to its ContainerId.
                case Core.Model.ViewAnnotationSymbol viewAnnotationSymbol:
                    obj = ApplySourceProperties(new Model.ViewAnnotationSymbol
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = containerId ?? viewAnnotationSymbol.ContainerId,
                        Properties = viewAnnotationSymbol.Properties,
                        TransformationMatrix = viewAnnotationSymbol.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, viewAnnotationSymbol.SourceProperties);
                    break;
                // Contents is passed through without conversion. The parent falls back to the
                // object's ContainerId.
                case Core.Model.EcsObject ecsObject:
                    obj = ApplySourceProperties(new Model.EcsObject()
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = containerId ?? ecsObject.ContainerId,
                        Contents = ecsObject.Contents,
                        Properties = ecsObject.Properties,
                        TransformationMatrix = ecsObject.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, ecsObject.SourceProperties);
                    break;
                // Content, Width, Plane and Order are copied as is. Styles are converted per item,
                // and a null Styles stays null.
                case Core.Model.TextObject textObject:
                    obj = ApplySourceProperties(new Model.TextObject()
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = containerId ?? textObject.ContainerId,
                        Content = textObject.Content,
                        Properties = textObject.Properties,
                        TransformationMatrix = textObject.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                        Width = textObject.Width,
                        Styles = textObject.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        Plane = textObject.Plane,
                        Order = textObject.Order,
                    }, sourceId, sourceToolId, textObject.SourceProperties);
                    break;
                // When the transform has no TransformationMatrix, the JSON list is built by
                // flattening TransformMatrix row by row. For example, rows [1,0] and [0,1] become
                // [1,0,0,1]. That fallback reads TransformMatrix, so it has to be present whenever
                // TransformationMatrix is null. The parent link takes only the override.
                case CoreMath.Transform transform:
                    obj = ApplySourceProperties(new JsonMath.Transform()
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = containerId,
                        TransformMatrix = transform.TransformMatrix,
                        Properties = transform.Properties,
                        TransformationMatrix = transform.TransformationMatrix?.ToList() ??
                            transform.TransformMatrix.SelectMany(v => v).ToList(),
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, transform.SourceProperties);
                    break;
                // The deleted object keeps its DeletedAlmetiaObjectType, and the parent falls back
                // to the recorded ParentObjectId. The audit block below is skipped for any
                // IDeletedObject.
                case Core.Model.AlmetiaDeletedObject almetiaDeletedObject:
                    obj = ApplySourceProperties(new Model.DeletedObject
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = containerId ?? almetiaDeletedObject.ParentObjectId,
                        DeletedAlmetiaObjectType = almetiaDeletedObject.DeletedAlmetiaObjectType,
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, almetiaDeletedObject.SourceProperties);
                    break;
                // An external deletion maps to the same JSON DeletedObject as a Almetia deletion
                // but carries no deleted type. Its parent likewise falls back to the recorded
                // ParentObjectId.
                case Core.Model.ExternalDeletedObject externalDeletedObject:
                    obj = ApplySourceProperties(new Model.DeletedObject
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = containerId ?? externalDeletedObject.ParentObjectId,
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, externalDeletedObject.SourceProperties);
                    break;
                // References send no parent link. Source properties are applied only when the
                // reference also derives from AAlmetiaObjectBase; otherwise null is passed.
                case Core.Model.IReference base_reference:
                    obj = ApplySourceProperties(new Model.Reference
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        ExternalProperties = externalProperties,
                        Properties = base_reference.Properties,
                        TransformationMatrix = base_reference.TransformationMatrix?.ToList(),
                    }, sourceId, sourceToolId, (base_reference as Core.Model.AAlmetiaObjectBase)?.SourceProperties);
                    break;
                // The target is converted with a null id and with this call's container override,
                // not with the comment's own id. The target therefore links to the same parent the
                // comment was given. Mentions are copied into a new list, and the status goes
                // through CommentStatusConverter.
                case Core.Model.AlmetiaComment comment:
                    obj = ApplySourceProperties(new Model.Comment
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Content = comment.Content,
                        Target = Convert(comment.Target, null, containerId),
                        TargetTransformationMatrix =
                            comment.TargetTransformationMatrix?.ToList(),
                        ParentObjectId = containerId ?? comment.ContainerId,
                        Properties = comment.Properties,
                        TransformationMatrix = comment.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                        ContentEditedBy = comment.ContentEditedBy,
                        ContentEditedTimestamp = comment.ContentEditedTimestamp,
                        Mentions = comment.Mentions?.ToList(),
                        Status = CommentStatusConverter.ToJson(comment.Status),
                    }, sourceId, sourceToolId, comment.SourceProperties);
                    break;
                // Points ignore the resolved almetiaObjectId. Only a AlmetiaPoint sends an id,
                // and every other point sends null.
                case CoreGeometry.Point point:
                    // Only an ExternalPoint supplies its own source id and source system. For this
                    // point those values replace the ones resolved at the top, while every other
                    // point uses the shared sourceId and sourceToolId.
                    var externalPoint = point as CoreGeometry.ExternalPoint;
                    obj = ApplySourceProperties(new JsonGeometry.Point
                    {
                        AlmetiaObjectId = point is CoreGeometry.AlmetiaPoint almetiaPoint
                            ? almetiaPoint.ObjectId : (Guid?)null,
                        X = point.X,
                        Y = point.Y,
                        Z = point.Z,
                        Unit = (byte)point.Unit,
                        ParentObjectId = containerId ?? point.ContainerId,
                        Properties = point.Properties,
                        TransformationMatrix = point.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                    },
                    externalPoint != null ? externalPoint.GetSourceId() : sourceId,
                    externalPoint != null ? (uint?)externalPoint.GetSourceSystem() : sourceToolId,
                    point.SourceProperties);
                    break;
                // As with points, the id comes only from an AlmetiaLine. Start and End are
                // converted standalone with no container override and then cast to JSON points. A
                // null endpoint gives null, because Convert returns null for null input.
                case CoreGeometry.Line line:
                    obj = ApplySourceProperties(new JsonGeometry.Line
                    {
                        AlmetiaObjectId = line is CoreGeometry.AlmetiaLine almetiaLine
                            ? almetiaLine.ObjectId : (Guid?)null,
                        Start = (JsonGeometry.Point)Convert(line.Start),
                        End = (JsonGeometry.Point)Convert(line.End),
                        ParentObjectId = containerId ?? line.ContainerId,
                        Properties = line.Properties,
                        TransformationMatrix = line.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, line.SourceProperties);
                    break;
                // User points, sketch transform, plane, geometry and order are passed through, and
                // only Styles are converted. The parent falls back to the line's ContainerId.
                case Core.Model.SketchLine sketchLine:
                    obj = ApplySourceProperties(new Model.SketchLine
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        UserPoints = sketchLine.UserPoints,
                        SketchTransform = sketchLine.SketchTransform,
                        Plane = sketchLine.Plane,
                        Styles = sketchLine.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        Geometry = sketchLine.Geometry,
                        Order = sketchLine.Order,
                        Properties = sketchLine.Properties,
                        TransformationMatrix = sketchLine.TransformationMatrix?.ToList(),
                        ParentObjectId = containerId ?? sketchLine.ContainerId,
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, sketchLine.SourceProperties);
                    break;
                // Same field mapping as the sketch line, read from the freehand type.
                case Core.Model.SketchFreehand sketchFreehand:
                    obj = ApplySourceProperties(new Model.SketchFreehand
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        UserPoints = sketchFreehand.UserPoints,
                        SketchTransform = sketchFreehand.SketchTransform,
                        Plane = sketchFreehand.Plane,
                        Styles = sketchFreehand.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        Geometry = sketchFreehand.Geometry,
                        Order = sketchFreehand.Order,
                        Properties = sketchFreehand.Properties,
                        TransformationMatrix = sketchFreehand.TransformationMatrix?.ToList(),
                        ParentObjectId = containerId ?? sketchFreehand.ContainerId,
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, sketchFreehand.SourceProperties);
                    break;
                // Same mapping as the sketch line, with Length and Width added.
                case Core.Model.SketchRectangle sketchRectangle:
                    obj = ApplySourceProperties(new Model.SketchRectangle()
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        UserPoints = sketchRectangle.UserPoints,
                        SketchTransform = sketchRectangle.SketchTransform,
                        Plane = sketchRectangle.Plane,
                        Styles = sketchRectangle.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        Geometry = sketchRectangle.Geometry,
                        Length = sketchRectangle.Length,
                        Width = sketchRectangle.Width,
                        Order = sketchRectangle.Order,
                        Properties = sketchRectangle.Properties,
                        TransformationMatrix = sketchRectangle.TransformationMatrix?.ToList(),
                        ParentObjectId = containerId ?? sketchRectangle.ContainerId,
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, sketchRectangle.SourceProperties);
                    break;
                // Same mapping as the sketch line, read from the polyline type.
                case Core.Model.SketchPolyline sketchPolyline:
                    obj = ApplySourceProperties(new Model.SketchPolyline()
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        UserPoints = sketchPolyline.UserPoints,
                        SketchTransform = sketchPolyline.SketchTransform,
                        Plane = sketchPolyline.Plane,
                        Styles = sketchPolyline.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        Geometry = sketchPolyline.Geometry,
                        Order = sketchPolyline.Order,
                        Properties = sketchPolyline.Properties,
                        TransformationMatrix = sketchPolyline.TransformationMatrix?.ToList(),
                        ParentObjectId = containerId ?? sketchPolyline.ContainerId,
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, sketchPolyline.SourceProperties);
                    break;
                // Almetia and external polylines both map to the same JSON PolyLine. Each point
                // is converted standalone.
                case CoreGeometry.AlmetiaPolyLine polyLine:
                    // The unit is cast to a byte. A null Points collection stays null instead of
                    // becoming an empty array.
                    obj = ApplySourceProperties(new JsonGeometry.PolyLine()
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Points = polyLine.Points?.Select(p => (JsonGeometry.Point)Convert(p)).ToArray(),
                        Unit = (byte)polyLine.Unit,
                        Properties = polyLine.Properties,
                        TransformationMatrix = polyLine.TransformationMatrix?.ToList(),
                        ParentObjectId = containerId ?? polyLine.ContainerId,
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, polyLine.SourceProperties);
                    break;
                // Same field mapping as the Almetia polyline, read from the external type, and
                // producing the same JSON PolyLine.
                case CoreGeometry.ExternalPolyLine externalPolyLine:
                    obj = ApplySourceProperties(new JsonGeometry.PolyLine()
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Points = externalPolyLine.Points?.Select(p => (JsonGeometry.Point)Convert(p)).ToArray(),
                        Unit = (byte)externalPolyLine.Unit,
                        Properties = externalPolyLine.Properties,
                        TransformationMatrix = externalPolyLine.TransformationMatrix?.ToList(),
                        ParentObjectId = containerId ?? externalPolyLine.ContainerId,
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, externalPolyLine.SourceProperties);
                    break;
                // Vertex, face, color and texture data are passed through unconverted. The base
                // color is rebuilt as a JSON BaseColor, with MapId stored as Map, or it is null
                // when absent. The parent link is taken only from the mesh's own ContainerId, and
                // the containerId argument is not consulted here.
                case CoreGeometry.AlmetiaMesh almetiaMesh:
                    obj = ApplySourceProperties(new JsonGeometry.Mesh()
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Vertices = almetiaMesh.Vertices,
                        Faces = almetiaMesh.Faces,
                        Colors = almetiaMesh.Colors,
                        TextureCoords = almetiaMesh.TextureCoords,
                        BaseColor = almetiaMesh.BaseColor == null
                            ? null
                            : new JsonGeometry.BaseColor()
                            {
                                Color = almetiaMesh.BaseColor.Color,
                                ColorSpace = almetiaMesh.BaseColor.ColorSpace,
                                Map = almetiaMesh.BaseColor.MapId,
                            },
                        Unit = (byte)almetiaMesh.Unit,
                        Opacity = almetiaMesh.Opacity,
                        Properties = almetiaMesh.Properties,
                        TransformationMatrix = almetiaMesh.TransformationMatrix?.ToList(),
                        ParentObjectId = almetiaMesh.ContainerId,
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, almetiaMesh.SourceProperties);
                    break;
                // Same mapping as the Almetia mesh, including the parent being taken only from
                // ContainerId.
                case CoreGeometry.ExternalMesh externalMesh:
                    obj = ApplySourceProperties(new JsonGeometry.Mesh()
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Vertices = externalMesh.Vertices,
                        Faces = externalMesh.Faces,
                        Colors = externalMesh.Colors,
                        TextureCoords = externalMesh.TextureCoords,
                        BaseColor = externalMesh.BaseColor == null
                            ? null
                            : new JsonGeometry.BaseColor()
                            {
                                Color = externalMesh.BaseColor.Color,
                                ColorSpace = externalMesh.BaseColor.ColorSpace,
                                Map = externalMesh.BaseColor.MapId,
                            },
                        Unit = (byte)externalMesh.Unit,
                        Opacity = externalMesh.Opacity,
                        Properties = externalMesh.Properties,
                        TransformationMatrix = externalMesh.TransformationMatrix?.ToList(),
                        ParentObjectId = externalMesh.ContainerId,
                        ExternalProperties = externalProperties,
                    }, sourceId, sourceToolId, externalMesh.SourceProperties);
                    break;
                default:
                    // Any runtime type not matched by an earlier case ends here, and the exception
                    // message names that type.
                    throw new AlmetiaObjectJsonConverterException($"Cannot convert from {coreObj.GetType()} to IAlmetiaObject.");
            }

            // A null result skips all of the shared post-processing below.
            if (obj == null)
            {
                return null;
            }

            // The core state is stored as a nullable integer on every converted object, whatever
            // its case.
            obj.ObjectState = (int?)coreObj.State;

            // Audit fields are filled only for objects that are neither IExternalObject nor
            // IDeletedObject. Author and CreatedBy both take the creator's display name. A missing
            // user leaves its name and UUID null. A modifiedTimestamp passed by the caller wins
            // over the core ModifiedTimestamp.
            if ((coreObj as Core.Model.IExternalObject) == null &&
                coreObj as Core.Model.IDeletedObject == null)
            {
                obj.Author = coreObj.CreatedByUser?.DisplayName;
                obj.CreatedBy = coreObj.CreatedByUser?.DisplayName;
                obj.ModifiedBy = coreObj.ModifiedByUser?.DisplayName;

                obj.CreatedByUuid = coreObj.CreatedByUser?.UserGuid;
                obj.ModifiedByUuid = coreObj.ModifiedByUser?.UserGuid;
                obj.CreatedTimestamp = coreObj.CreatedTimestamp;
                obj.ModifiedTimestamp = modifiedTimestamp ?? coreObj.ModifiedTimestamp;
            }

            // The thumbnail is converted only when both the JSON and the core object are
            // displayable and the core thumbnail exists. Otherwise the JSON thumbnail is not
            // touched.
            if (obj is Model.IDisplayable displayableObj)
            {
                if (coreObj is Core.Model.IDisplayable coreDisplayableObj &&
                    coreDisplayableObj.Thumbnail != null)
                {
                    displayableObj.Thumbnail = RepresentationConverter.Convert(coreDisplayableObj.Thumbnail);
                }
            }

            // Detail levels follow the same rule. Both sides must support them and the core value
            // must be present before it is converted.
            if (obj is Model.IDetailLevels detailedLodsObj)
            {
                if (coreObj is Core.Model.IDetailLevels detailedLodsCoreObj &&
                    detailedLodsCoreObj.DetailLevels != null)
                {
                    detailedLodsObj.DetailLevels = RepresentationConverter.Convert(detailedLodsCoreObj.DetailLevels);
                }
            }

            // Representations from two sources are merged into one list, property-blob ones first
            // and then mapped ones. The list is created on first need and appended to if it
            // already exists, so neither source replaces the other. Example: two blob
            // representations and one mapped representation give a list of three, in that order.
            if (obj is Model.IRepresentable repressentableObj)
            {
                if (coreObj is Core.Model.IPropertyBlobRepresentableObject pbRepressentableObj &&
                    pbRepressentableObj.PropertyBlobRepresentations != null)
                {
                    if (repressentableObj.Representations == null)
                    {
                        repressentableObj.Representations = new List<Model.Representation>();
                    }

                    repressentableObj.Representations.AddRange(
                        pbRepressentableObj.PropertyBlobRepresentations.Select(RepresentationConverter.Convert)
                        .ToList());
                }

                if (coreObj is Core.Model.IMappedRepresentableObject mappedRepresentableObj &&
                    mappedRepresentableObj.MappedRepresentations != null)
                {
                    if (repressentableObj.Representations == null)
                    {
                        repressentableObj.Representations = new List<Model.Representation>();
                    }

                    repressentableObj.Representations.AddRange(
                        mappedRepresentableObj.MappedRepresentations.Select(RepresentationConverter.Convert)
                        .ToList());
                }
            }

            // The bounding box is converted only when the core object is artifactable and actually
            // has one. Otherwise the JSON value is left unset.
            if (obj is Model.IArtifactable artifactableObj)
            {
                if (coreObj is Core.Model.IArtifactableObject artifactableCoreObj &&
                    artifactableCoreObj.BoundingBox != null)
                {
                    artifactableObj.BoundingBox = ArtifactConverter.Convert(artifactableCoreObj.BoundingBox);
                }
            }

            // The view reference is converted with a null id and this call's container override,
            // so it resolves its own id. A null reference converts to null.
            if (obj is Model.IViewReferrer referrerObj)
            {
                if (coreObj is Core.Model.IViewReferrer coreReferrerObj)
                {
                    referrerObj.ViewReference = Convert(coreReferrerObj.ViewReference, null, containerId);
                }
            }

            // Each content reference is converted the same way as the view reference. A null list
            // stays null, while an empty list becomes an empty list.
            if (obj is Model.IViewContentReferrer contentReferrerObj)
            {
                if (coreObj is Core.Model.IViewContentReferrer contentReferrerCoreObj)
                {
                    contentReferrerObj.ViewContentReferences = contentReferrerCoreObj.ViewContentReferences?
                        .Select(x => Convert(x, null, containerId)).ToList();
                }
            }

            // IsConstrained is copied as is. The camera target and the viewer reference are each
            // converted with this call's container override, and null values come back as null.
            if (obj is Model.IViewer viewerObj)
            {
                if (coreObj is Core.Model.IViewer coreViewerObj)
                {
                    // The camera object is passed on as is, while the camera target is converted
                    // as a Almetia object.
                    viewerObj.Camera = coreViewerObj.Camera;
                    viewerObj.CameraTarget = Convert(coreViewerObj.CameraTarget, null, containerId);
                    viewerObj.IsConstrained = coreViewerObj.IsConstrained;
                    viewerObj.ViewerReference = Convert(coreViewerObj.ViewerReference, null, containerId);

                    // For a JSON view, a matrix still missing after the case falls back to the
                    // camera's matrix when the camera has one. Target repeats the converted camera
                    // target, so both fields refer to the same object.
                    if (viewerObj is Model.View jsonView)
                    {
                        if (jsonView.TransformationMatrix == null)
                        {
                            jsonView.TransformationMatrix = coreViewerObj.Camera?.TransformationMatrix?.ToList();
                        }

                        jsonView.Target = viewerObj.CameraTarget;
                    }
                }
            }

            // Each visibility option becomes a bool: Visible gives true, any other set option
            // gives false, and an unset value gives null. Example: ShadowsVisibility unset gives
            // null, while EdgesVisibility set to a non-Visible option gives false.
            if (obj is Model.ISceneObjectVisibility visibilityObj)
            {
                if (coreObj is Core.Model.ISceneObjectVisibility visibilityCoreObj)
                {
                    // The clipping planes with their transforms are passed through unchanged.
                    visibilityObj.ClippingPlanesWithTransforms = visibilityCoreObj.ClippingPlanesWithTransforms;
                    visibilityObj.ClippingPlanesVisibility =
                        visibilityCoreObj.ClippingPlanesVisibility.HasValue
                        ? visibilityCoreObj.ClippingPlanesVisibility == Core.Model.VisibilityOption.Visible
                        : (bool?)null;
                    visibilityObj.ClippedObjectsVisibility =
                        visibilityCoreObj.ClippedObjectsVisibility.HasValue
                        ? visibilityCoreObj.ClippedObjectsVisibility == Core.Model.VisibilityOption.Visible
                        : (bool?)null;
                    visibilityObj.ShadowsVisibility =
                        visibilityCoreObj.ShadowsVisibility.HasValue
                        ? visibilityCoreObj.ShadowsVisibility == Core.Model.VisibilityOption.Visible
                        : (bool?)null;
                    visibilityObj.EdgesVisibility =
                        visibilityCoreObj.EdgesVisibility.HasValue
                        ? visibilityCoreObj.EdgesVisibility == Core.Model.VisibilityOption.Visible
                        : (bool?)null;
                    // The type and object lists are projected with Select and not materialised, so
                    // each entry is built when the sequence is enumerated. Each entry's flag is
                    // true only for Visible.
                    visibilityObj.TypeVisibility = visibilityCoreObj.TypeVisibility?.Select(x => new Model.TypeVisibility
                    {
                        ObjectType = (int)x.ObjectType,
                        VisibilityOption = x.VisibilityOption == Core.Model.VisibilityOption.Visible,
                    });
                    visibilityObj.ObjectVisibility = visibilityCoreObj.ObjectVisibility?.Select(x => new Model.ObjectChainVisibility
                    {
                        ObjectChain = x.ObjectChain,
                        VisibilityOption = x.VisibilityOption == Core.Model.VisibilityOption.Visible,
                    });
                    // The custom scene visibility is passed through, and the visibility reference
                    // is converted like the other references in this call.
                    visibilityObj.CustomSceneVisibility = visibilityCoreObj.CustomSceneVisibility;
                    visibilityObj.VisibilityReference = Convert(visibilityCoreObj.VisibilityReference, null, containerId);
                }
            }

            // The scene display mode is stored as a nullable integer. Ambient occlusion becomes
            // true for Enabled, false for any other set option, and null when unset.
            if (obj is Model.ISceneObjectDisplay displayObj)
            {
                if (coreObj is Core.Model.ISceneObjectDisplay displayCoreObj)
                {
                    displayObj.DisplayMode = (int?)displayCoreObj.SceneDisplayMode;
                    displayObj.AmbientOcclusionDisplayModifier =
                        displayCoreObj.AmbientOcclusionDisplayModifier.HasValue
                        ? displayCoreObj.AmbientOcclusionDisplayModifier == Core.Model.DisplayModifierOption.Enabled
                        : (bool?)null;
                    // The per-type and per-object display modes are projected with Select, with
                    // enum values cast to int. These sequences are not materialised here.
                    displayObj.TypeDisplayMode = displayCoreObj.TypeDisplayMode?.Select(x => new Model.TypeDisplayMode
                    {
                        ObjectType = (int)x.ObjectType,
                        DisplayMode = (int)x.DisplayMode,
                    });
                    displayObj.ObjectDisplayMode = displayCoreObj.ObjectDisplayMode?.Select(x => new Model.ObjectChainDisplayMode
                    {
                        ObjectChain = x.ObjectChain,
                        DisplayMode = (int)x.DisplayMode,
                    });
                    // The custom display settings are passed through, and the display reference is
                    // converted with this call's container override.
                    displayObj.CustomSceneDisplay = displayCoreObj.CustomSceneDisplay;
                    displayObj.DisplayReference = Convert(displayCoreObj.DisplayReference, null, containerId);
                }
            }

            // ChildOrder is set only for contained objects, from ContainedProperties.Order. A null
            // ContainedProperties leaves ChildOrder null.
            if (coreObj is Core.Model.IContainedObject containedObject)
            {
                obj.ChildOrder = containedObject?.ContainedProperties?.Order;
            }

            // The returned object carries the case fields plus every shared trait that applied.
            // Children and references are already converted, because each nested Convert call
            // finished before this point.
            return obj;
        }
    }
}
