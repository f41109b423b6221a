/*
 * Turns a core model object into its JSON-model counterpart, recursing into children, referenced
 * assets, points, targets and view references. Convert first settles the object's id, its source
 * id and source system, and whether the caller's container id is kept. It then picks a builder
 * case by runtime type; each case copies type-specific fields and passes the result through
 * ApplySourceProperties. After the switch, shared steps fill state, audit fields, thumbnails,
 * detail levels, representations, bounding boxes, view references, camera, visibility, display
 * settings and child order, each only where the core and JSON objects both implement the matching
 * interface. Children are converted with the parent's resolved id as their container id, so ids
 * flow down the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;
using Almetia.Core.Model.Math;
using IStyleComponent = Almetia.Core.Model.IStyleComponent;
using JsonModel = Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    using Model = Almetia.Core.Model;

    /// <summary>
    /// Core-to-serializable converter.
    /// </summary>
    public static partial class AlmetiaObjectConverter
    {
        /// <summary>
        /// Converts the given core object to a serializable object.
        /// </summary>
        /// <param name="coreObj">The core object.</param>
        /// <param name="almetiaObjectId">The AlmetiaObjectId value to be applied to the new object, if none is set. (optional)</param>
        /// <param name="containerId">The container object's Id, if the object to be converted is part of a container. (optional) </param>
        /// <param name="modifiedTimestamp"> Override IAlmetiaObject.ModifiedTimestamp with this value. (optional) </param>
        public static JsonModel.IAlmetiaObject Convert(Model.IAlmetiaObject coreObj, Guid? almetiaObjectId = null, Guid? containerId = null, DateTime? modifiedTimestamp = null)
        {
            // A null input gives a null result, so the recursive calls below can pass optional
            // members such as Asset, Target, CameraTarget or ViewReference without checking them
            // first.
            if (coreObj == null)
                return null;

            // Stays null until a switch case builds the JSON object; every case then replaces it
            // with the return value of ApplySourceProperties.
            JsonModel.IAlmetiaObject serializableObj = null;
            // A missing or empty caller id is replaced by the object's own id when it implements
            // IKnownAlmetiaObject, while a non-empty caller id always wins. For example,
            // Convert(board) with no id uses board.ObjectId, and that value becomes the container
            // id passed to every child.
            if ((almetiaObjectId == null || almetiaObjectId == Guid.Empty) && coreObj is IKnownAlmetiaObject knownObj)
                almetiaObjectId = knownObj.ObjectId;

            // Both stay null unless one of the two branches below finds source info.
            string sourceId = null;
            uint? sourceSystem = null;
            // Source info from SourceProperties on AAlmetiaObjectBase wins over
            // IExternalObject.GetSourceInfo(). The external lookup runs only when the object is
            // not a base object or has no SourceProperties.
            if (coreObj is AAlmetiaObjectBase core && core.SourceProperties != null)
            {
                sourceId = core.SourceProperties.SourceId;
                // A present SourceSystem enum value is stored as its unsigned number, and a null
                // one stays null.
                sourceSystem = core.SourceProperties.SourceSystem is { } system
                    ? (uint) system
                    : default(uint?);
            }
            else if (coreObj is IExternalObject external)
            {
                (string sourceId, ExternalIdType? sourceSystem) info = external.GetSourceInfo();
                sourceId = info.sourceId;
                // The external lookup maps the same way: a present ExternalIdType becomes a uint
                // and null stays null.
                sourceSystem = info.sourceSystem != null
                    ? (uint) info.sourceSystem
                    : default(uint?);
            }
            
            // With neither an id nor a source id, the caller's container id is dropped. Cases that
            // write containerId ?? obj.ContainerId then fall back to the object's own ContainerId,
            // while cases that write containerId alone leave ParentObjectId null. For example, a
            // child without IKnownAlmetiaObject or source info inside a board with id B gets its
            // own ContainerId, not B.
            if ((almetiaObjectId == null || almetiaObjectId == default) && sourceId == null)
                containerId = default(Guid?);

            // External properties are converted once here and shared by whichever case runs; a
            // null collection stays null.
            var externalProperties = coreObj.ExternalProperties is { } extProperties
                ? ExternalPropertiesConverter.Convert(extProperties)
                : null;

            // Cases are tested top to bottom and the first matching pattern wins. A type that
            // matches several patterns, such as a class and an interface listed earlier, is
            // handled by the earliest case, so reordering cases can change the output type.
            switch (coreObj)
            {
                case IAssetInstance obj:
                    // The asset is converted with its own ObjectId when it is an
                    // IKnownAlmetiaObject, and without a container id. The transform result is
                    // cast with as, so a conversion that does not yield a JSON Transform leaves
                    // Transform null instead of throwing.
                    serializableObj = new JsonModel.Assets.AssetInstance
                    {
                        Asset = Convert(obj.Asset, (obj.Asset as IKnownAlmetiaObject)?.ObjectId),
                        Transform = Convert(obj.Transform) as JsonModel.Math.Transform,
                        Plane = obj.Plane,
                        AlmetiaObjectId = almetiaObjectId,
                        Name = obj.Name,
                        ParentObjectId = containerId ?? obj.ContainerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        Order = obj.Order,
                        Width = obj.Width,
                        Height = obj.Height,
                        Styles = obj.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        ExternalProperties = externalProperties
                    };
                    // The resolved source id and system, together with the object's own
                    // SourceProperties, go to ApplySourceProperties, and its return value replaces
                    // the built object. Every case below ends the same way.
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                case Model.Board obj:
                    // Dimensionality is written as its enum number, or null when absent. Children
                    // get the resolved board id as their container id, and a null child collection
                    // becomes an empty list. ParentObjectId takes the caller's container id only,
                    // with no fallback to the object.
                    serializableObj = new JsonModel.Board
                    {
                        Dimensionality = obj.Dimensionality != null ? (int)obj.Dimensionality : default(int?),
                        Name = obj.Name,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = obj.ContainedAlmetiaObjects?.Select(o => Convert(o, containerId: almetiaObjectId)).ToList() ?? new List<JsonModel.IAlmetiaObject>(),
                        ParentObjectId = containerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                        HomeViewId = obj.HomeViewId
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                case SheetSet obj:
                    // Same shape as Board without Dimensionality or HomeViewId, plus the contained
                    // instance asset ids copied into a new list; null ids stay null.
                    serializableObj = new JsonModel.Assets.SheetSet
                    {
                        Name = obj.Name,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = obj.ContainedAlmetiaObjects?.Select(o => Convert(o, containerId: almetiaObjectId)).ToList() ?? new List<JsonModel.IAlmetiaObject>(),
                        ContainedInstanceAssetIds = obj.ContainedInstanceAssetIds?.ToList(),
                        ParentObjectId = containerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                case ThreeDModelDynamicAsset obj:
                    // Built the same way as SheetSet, including the empty-list default for a null
                    // child collection.
                    serializableObj = new JsonModel.Assets.ThreeDModelDynamicAsset
                    {
                        Name = obj.Name,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = obj.ContainedAlmetiaObjects?.Select(o => Convert(o, containerId: almetiaObjectId)).ToList() ?? new List<JsonModel.IAlmetiaObject>(),
                        ContainedInstanceAssetIds = obj.ContainedInstanceAssetIds?.ToList(),
                        ParentObjectId = containerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // The MIME type is mapped through ToMimeType and stored as a ushort number; the
                // view asset, generated static asset and static asset cases do the same.
                case Model.Assets.Sheet obj:
                    // Unlike boards and sets, a sheet with no children, or a null child
                    // collection, serializes AlmetiaObjects as null rather than an empty list.
                    serializableObj = new JsonModel.Assets.Sheet
                    {
                        ImageType = (ushort?) obj.MimeType.ToMimeType(),
                        Name = obj.Name,
                        Height = obj.Height,
                        Width = obj.Width,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = obj.ContainedAlmetiaObjects != null && obj.ContainedAlmetiaObjects.Any()
                            ? obj.ContainedAlmetiaObjects.Select(o => Convert(o, containerId: almetiaObjectId)).ToList()
                            : null,
                        ContainedInstanceAssetIds = obj.ContainedInstanceAssetIds?.ToList(),
                        ParentObjectId = containerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // Like Sheet, including the null-instead-of-empty rule for children, plus the
                // view's Scale.
                case Model.Assets.ViewAsset obj:
                    serializableObj = new JsonModel.Assets.ViewAsset
                    {
                        ImageType = (ushort?) obj.MimeType.ToMimeType(),
                        Name = obj.Name,
                        Height = obj.Height,
                        Width = obj.Width,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = obj.ContainedAlmetiaObjects != null && obj.ContainedAlmetiaObjects.Any()
                            ? obj.ContainedAlmetiaObjects.Select(o => Convert(o, containerId: almetiaObjectId)).ToList()
                            : null,
                        ContainedInstanceAssetIds = obj.ContainedInstanceAssetIds?.ToList(),
                        Scale = obj.Scale,
                        ParentObjectId = containerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // Besides the image and child fields shared with Sheet, this case copies the
                // generating service, changeset id, input objects, input and output properties and
                // source reference unchanged.
                case Model.Assets.GeneratedStaticAsset staticAsset:
                    serializableObj = new JsonModel.Assets.GeneratedStaticAsset
                    {
                        GeneratingService = staticAsset.GeneratingService,
                        GeneratingChangesetId = staticAsset.GeneratingChangesetId,
                        GeneratingInputObjects = staticAsset.GeneratingInputObjects,
                        GeneratingInputProperties = staticAsset.GeneratingInputProperties,
                        GeneratedOutputProperties = staticAsset.GeneratedOutputProperties,
                        SourceReferenceObject = staticAsset.SourceReferenceObject,
                        ImageType = (ushort?) staticAsset.MimeType.ToMimeType(),
                        Name = staticAsset.Name,
                        Height = staticAsset.Height,
                        Width = staticAsset.Width,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = staticAsset.ContainedAlmetiaObjects != null &&
                                      staticAsset.ContainedAlmetiaObjects.Any()
                            ? staticAsset.ContainedAlmetiaObjects.Select(o => Convert(o, containerId: almetiaObjectId))
                                .ToList()
                            : null,
                        ContainedInstanceAssetIds = staticAsset.ContainedInstanceAssetIds?.ToList(),
                        ParentObjectId = containerId,
                        Properties = staticAsset.Properties,
                        TransformationMatrix = staticAsset.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, staticAsset.SourceProperties);
                    break;
                // X, Y and ZRotation are always written as 0, whatever the core object holds.
                // Children follow the Sheet rule and become null when there are none.
                case Model.Assets.StaticAsset obj:
                    serializableObj = new JsonModel.Assets.StaticAsset
                    {
                        X = 0,
                        Y = 0,
                        ZRotation = 0,
                        ImageType = (ushort?) obj.MimeType.ToMimeType(),
                        Name = obj.Name,
                        Height = obj.Height,
                        Width = obj.Width,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = obj.ContainedAlmetiaObjects != null && obj.ContainedAlmetiaObjects.Any()
                            ? obj.ContainedAlmetiaObjects.Select(o => Convert(o, containerId: almetiaObjectId)).ToList()
                            : null,
                        ContainedInstanceAssetIds = obj.ContainedInstanceAssetIds?.ToList(),
                        ParentObjectId = containerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // A sketch writes no ParentObjectId at all, so both the caller's container id and
                // any ContainerId on the object are left out. A null child collection becomes an
                // empty list.
                case Model.Assets.Sketch obj:
                    serializableObj = new JsonModel.Assets.Sketch
                    {
                        Name = obj.Name,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = obj.ContainedAlmetiaObjects?.Select(o => Convert(o, containerId: almetiaObjectId)).ToList() ?? new List<JsonModel.IAlmetiaObject>(),
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // Unlike the board-like cases, a frame's parent falls back to obj.ContainerId when
                // no container id survives. Plane, Width and Height are copied unchanged.
                case Model.Frame obj:
                    // Frame reads its children from AlmetiaObjects rather than
                    // ContainedAlmetiaObjects.
                    serializableObj = new JsonModel.Frame
                    {
                        Name = obj.Name,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = obj.AlmetiaObjects?.Select(o => Convert(o, containerId: almetiaObjectId)).ToList() ?? new List<JsonModel.IAlmetiaObject>(),
                        Width = obj.Width,
                        Height = obj.Height,
                        Plane = obj.Plane,
                        ParentObjectId = containerId ?? obj.ContainerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // Properties must be non-null here because they are filtered without a null check.
                // Keys starting with "almetia" are dropped, and each remaining value is cast to
                // string, so a non-string value makes the conversion throw InvalidCastException.
                case Model.AlmetiaView obj:
                    // The name is read from the ViewName property key and cast to string; a view
                    // without that key gets no name.
                    serializableObj = new JsonModel.View
                    {
                        Name = (string) obj.Properties.GetValueOrDefault(ViewName),
                        AlmetiaObjectId = almetiaObjectId,
                        GalleryOrder = obj.GalleryOrder,
                        ParentObjectId = containerId ?? obj.ContainerId,
                        Properties = obj.Properties
                            .Where(x => !x.Key.StartsWith("almetia")).ToDictionary(x => x.Key, x => (string) x.Value),
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        Snapshot = obj.Snapshot,
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // Adds Scale and Bounds; the parent falls back to obj.ContainerId.
                case Model.Viewport obj:
                    serializableObj = new JsonModel.Viewport
                    {
                        Name = obj.Name,
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = containerId ?? obj.ContainerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                        Scale = obj.Scale,
                        Bounds = obj.Bounds
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // Carries only ids, properties, matrix and external properties. Camera, visibility
                // or display data is added after the switch only if the object implements the
                // matching interfaces.
                case Model.ViewAnnotationSymbol obj:
                    serializableObj = new JsonModel.ViewAnnotationSymbol
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = containerId ?? obj.ContainerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // Contents is copied unchanged, and the parent falls back to obj.ContainerId.
                case Model.EcsObject obj:
                    serializableObj = new JsonModel.EcsObject
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Contents = obj.Contents,
                        ParentObjectId = containerId ?? obj.ContainerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // Styles are converted one by one through StyleComponentConverter into an array,
                // and a null style list stays null.
                case Model.TextObject obj:
                    serializableObj = new JsonModel.TextObject
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Content = obj.Content,
                        Width = obj.Width,
                        Plane = obj.Plane,
                        Order = obj.Order,
                        Styles = obj.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        ParentObjectId = containerId ?? obj.ContainerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // ParentObjectId uses the caller's container id only. The flat matrix comes from
                // TransformationMatrix when it is set. Otherwise TransformMatrix is flattened row
                // by row, so [[1,0],[0,1]] gives [1,0,0,1], and in that case TransformMatrix must
                // be non-null.
                case Model.Math.Transform obj:
                    serializableObj = new JsonModel.Math.Transform
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = containerId,
                        TransformMatrix = obj.TransformMatrix,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList()
                                               ?? obj.TransformMatrix.SelectMany(v => v).ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // Keeps the type of the deleted object, and the parent falls back to the object's
                // own ParentObjectId.
                case AlmetiaDeletedObject obj:
                    serializableObj = new JsonModel.DeletedObject
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = containerId ?? obj.ParentObjectId,
                        DeletedAlmetiaObjectType = obj.DeletedAlmetiaObjectType,
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // Maps to the same JSON DeletedObject but sets no deleted-object type, so the two
                // deleted kinds differ in the output only by that field.
                case ExternalDeletedObject obj:
                    serializableObj = new JsonModel.DeletedObject
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = containerId ?? obj.ParentObjectId,
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                case IReference obj:
                    // A reference gets no ParentObjectId. Its SourceProperties are read only when
                    // it derives from AAlmetiaObjectBase; otherwise null is passed.
                    serializableObj = new JsonModel.Reference
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        ExternalProperties = externalProperties,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList()
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, (obj as AAlmetiaObjectBase)?.SourceProperties);
                    break;
                // The target is converted recursively with the comment's own container id, not
                // with the comment's id. Status goes through CommentStatusConverter.ToJson, and
                // mentions are copied into a new list.
                case Model.AlmetiaComment obj:
                    serializableObj = new JsonModel.Comment
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Content = obj.Content,
                        Target = Convert(obj.Target, containerId: containerId),
                        TargetTransformationMatrix = obj.TargetTransformationMatrix?.ToList(),
                        ParentObjectId = containerId ?? obj.ContainerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties,
                        ContentEditedBy = obj.ContentEditedBy,
                        ContentEditedTimestamp = obj.ContentEditedTimestamp,
                        Mentions = obj.Mentions?.ToList(),
                        Status = CommentStatusConverter.ToJson(obj.Status)
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                case Model.Geometry.Point obj:
                    // Only a AlmetiaPoint carries an id. Other points serialize with a null
                    // AlmetiaObjectId, and the almetiaObjectId argument is ignored.
                    serializableObj = new JsonModel.Geometry.Point
                    {
                        AlmetiaObjectId = (obj as AlmetiaPoint)?.ObjectId,
                        X = obj.X,
                        Y = obj.Y,
                        Z = obj.Z,
                        Unit = (byte)obj.Unit,
                        ParentObjectId = containerId ?? obj.ContainerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };

                    // For an ExternalPoint, the point's own GetSourceId and GetSourceSystem
                    // replace the values resolved above; other points keep those values.
                    var objSourceId = obj is ExternalPoint extPoint ? extPoint.GetSourceId() : sourceId;
                    var objSourceSystem = obj is ExternalPoint extPointSystem
                        ? (uint?) extPointSystem.GetSourceSystem()
                        : sourceSystem;
                    serializableObj = ApplySourceProperties(serializableObj, objSourceId, objSourceSystem, obj.SourceProperties);
                    break;
                // As with points, only an AlmetiaLine supplies an id. Start and End are converted
                // without a container id, so each endpoint's parent comes from its own
                // ContainerId, and each result is cast directly to a JSON Point.
                case Model.Geometry.Line obj:
                    serializableObj = new JsonModel.Geometry.Line
                    {
                        AlmetiaObjectId = (obj as AlmetiaLine)?.ObjectId,
                        Start = (JsonModel.Geometry.Point) Convert(obj.Start),
                        End = (JsonModel.Geometry.Point) Convert(obj.End),
                        ParentObjectId = containerId ?? obj.ContainerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // The four sketch shape cases copy the same fields: styles, user points, sketch
                // transform, plane, geometry and order, with the parent falling back to
                // obj.ContainerId.
                case SketchLine obj:
                    serializableObj = new JsonModel.SketchLine
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Styles = obj.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        UserPoints = obj.UserPoints,
                        SketchTransform = obj.SketchTransform,
                        Plane = obj.Plane,
                        ParentObjectId = containerId ?? obj.ContainerId,
                        Geometry = obj.Geometry,
                        Order = obj.Order,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                case SketchFreehand obj:
                    serializableObj = new JsonModel.SketchFreehand
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Styles = obj.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        UserPoints = obj.UserPoints,
                        SketchTransform = obj.SketchTransform,
                        Plane = obj.Plane,
                        ParentObjectId = containerId ?? obj.ContainerId,
                        Geometry = obj.Geometry,
                        Order = obj.Order,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // Length and Width are the only fields this case adds beyond the other sketch
                // shapes.
                case SketchRectangle obj:
                    serializableObj = new JsonModel.SketchRectangle
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Styles = obj.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        UserPoints = obj.UserPoints,
                        SketchTransform = obj.SketchTransform,
                        Plane = obj.Plane,
                        Length = obj.Length,
                        Width = obj.Width,
                        ParentObjectId = containerId ?? obj.ContainerId,
                        Geometry = obj.Geometry,
                        Order = obj.Order,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                case SketchPolyline obj:
                    serializableObj = new JsonModel.SketchPolyline
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Styles = obj.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        UserPoints = obj.UserPoints,
                        SketchTransform = obj.SketchTransform,
                        Plane = obj.Plane,
                        ParentObjectId = containerId ?? obj.ContainerId,
                        Geometry = obj.Geometry,
                        Order = obj.Order,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // Almetia and external polylines both map to the same JSON PolyLine. Each point is
                // converted without a container id and cast to a JSON Point, and Unit is written
                // as a byte.
                case Model.Geometry.AlmetiaPolyLine obj:
                    serializableObj = new JsonModel.Geometry.PolyLine
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Points = obj.Points?.Select(p => (JsonModel.Geometry.Point) Convert(p)).ToArray(),
                        Unit = (byte) obj.Unit,
                        ParentObjectId = containerId ?? obj.ContainerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // Matches the AlmetiaPolyLine case field for field; only the source type differs.
                case Model.Geometry.ExternalPolyLine obj:
                    serializableObj = new JsonModel.Geometry.PolyLine
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Points = obj.Points?.Select(p => (JsonModel.Geometry.Point) Convert(p)).ToArray(),
                        Unit = (byte) obj.Unit,
                        ParentObjectId = containerId ?? obj.ContainerId,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // The base color is rebuilt field by field, with MapId written as Map, and a null
                // base color stays null. ParentObjectId comes from obj.ContainerId alone, so the
                // caller's container id has no effect here.
                case Model.Geometry.AlmetiaMesh obj:
                    serializableObj = new JsonModel.Geometry.Mesh
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Vertices = obj.Vertices,
                        Faces = obj.Faces,
                        Colors = obj.Colors,
                        TextureCoords = obj.TextureCoords,
                        BaseColor = obj.BaseColor == null
                            ? null
                            : new JsonModel.Geometry.BaseColor
                            {
                                Color = obj.BaseColor.Color,
                                ColorSpace = obj.BaseColor.ColorSpace,
                                Map = obj.BaseColor.MapId
                            },
                        Opacity = obj.Opacity,
                        Unit = (byte) obj.Unit,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ParentObjectId = obj.ContainerId,
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                case Model.Geometry.ExternalMesh obj:
                    // This mirrors AlmetiaMesh, and the parent again comes only from
                    // obj.ContainerId.
                    serializableObj = new JsonModel.Geometry.Mesh
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Vertices = obj.Vertices,
                        Faces = obj.Faces,
                        Colors = obj.Colors,
                        TextureCoords = obj.TextureCoords,
                        BaseColor = obj.BaseColor == null
                            ? null
                            : new JsonModel.Geometry.BaseColor
                            {
                                Color = obj.BaseColor.Color,
                                ColorSpace = obj.BaseColor.ColorSpace,
                                Map = obj.BaseColor.MapId
                            },
                        Opacity = obj.Opacity,
                        Unit = (byte) obj.Unit,
                        Properties = obj.Properties,
                        TransformationMatrix = obj.TransformationMatrix?.ToList(),
                        ParentObjectId = obj.ContainerId,
                        ExternalProperties = externalProperties
                    };
                    serializableObj = ApplySourceProperties(serializableObj, sourceId, sourceSystem, obj.SourceProperties);
                    break;
                // Any type not matched above throws, so a new core type needs its own case before
                // it can be converted.
                default:
                    throw new AlmetiaObjectJsonConverterException($"Cannot convert from {coreObj.GetType()} to IAlmetiaObject.");
            }
            // Every case assigns a newly built object, so this returns null only when
            // ApplySourceProperties does.
            if (serializableObj == null)
                return null;
            // The state is stored as its number, or null when unset.
            serializableObj.ObjectState = (int?) coreObj.State;
            // Audit data is written only for objects that are neither external nor deleted. Author
            // and CreatedBy both get the creator's display name, and a modifiedTimestamp argument
            // overrides the object's own timestamp.
            if (!(coreObj is IExternalObject) && !(coreObj is IDeletedObject))
            {
                serializableObj.Author = coreObj.CreatedByUser?.DisplayName;
                serializableObj.CreatedBy = coreObj.CreatedByUser?.DisplayName;
                serializableObj.ModifiedBy = coreObj.ModifiedByUser?.DisplayName;
                serializableObj.CreatedByUuid = coreObj.CreatedByUser?.UserGuid;
                serializableObj.ModifiedByUuid = coreObj.ModifiedByUser?.UserGuid;
                serializableObj.CreatedTimestamp = coreObj.CreatedTimestamp;
                serializableObj.ModifiedTimestamp = modifiedTimestamp ?? coreObj.ModifiedTimestamp;
            }

            // The thumbnail is set only when both sides are displayable and the core object has
            // one.
            if (serializableObj is Serialization.Json.Model.IDisplayable dObj && coreObj is Model.IDisplayable dCore && dCore.Thumbnail != null)
                dObj.Thumbnail = RepresentationConverter.Convert(dCore.Thumbnail);

            if (serializableObj is Serialization.Json.Model.IDetailLevels dlObj && coreObj is Model.IDetailLevels dlCore && dlCore.DetailLevels != null)
                dlObj.DetailLevels = RepresentationConverter.Convert(dlCore.DetailLevels);

            // Representations are appended to any list already present, and a list is created only
            // when needed. Property-blob representations come first, then mapped ones, so two blob
            // entries and one mapped entry give a list of three in that order.
            if (serializableObj is Serialization.Json.Model.IRepresentable rObj)
            {
                if (coreObj is Model.IPropertyBlobRepresentableObject pbrObj && pbrObj.PropertyBlobRepresentations != null)
                {
                    rObj.Representations ??= new List<JsonModel.Representation>();
                    rObj.Representations.AddRange(pbrObj.PropertyBlobRepresentations.Select(RepresentationConverter.Convert).ToList());
                }

                if (coreObj is Model.IMappedRepresentableObject mrObj && mrObj.MappedRepresentations != null)
                {
                    rObj.Representations ??= new List<JsonModel.Representation>();
                    rObj.Representations.AddRange(mrObj.MappedRepresentations.Select(RepresentationConverter.Convert).ToList());
                }
            }

            // The bounding box is converted only when both sides support artifacts and the core
            // box is non-null.
            if (serializableObj is Serialization.Json.Model.IArtifactable artLeaf && coreObj is Model.IArtifactableObject artLeafObj && artLeafObj.BoundingBox != null)
            {
                artLeaf.BoundingBox = ArtifactConverter.Convert(artLeafObj.BoundingBox);
            }

            // The view reference is converted recursively with the outer container id, and a null
            // reference gives null.
            if (serializableObj is Serialization.Json.Model.IViewReferrer refbObj && coreObj is Model.IViewReferrer refcObj)
                refbObj.ViewReference = Convert(refcObj.ViewReference, containerId: containerId);

            // Each view content reference is converted the same way, and a null list stays null.
            if (serializableObj is Serialization.Json.Model.IViewContentReferrer crbObj && coreObj is Model.IViewContentReferrer crcObj)
                crbObj.ViewContentReferences = crcObj.ViewContentReferences?.Select(x => Convert(x, containerId: containerId)).ToList();

            // The camera is copied unchanged, while the camera target and viewer reference are
            // converted recursively with the outer container id.
            if (serializableObj is Serialization.Json.Model.IViewer vBaseObj && coreObj is Model.IViewer vCoreObj)
            {
                vBaseObj.Camera = vCoreObj.Camera;
                vBaseObj.CameraTarget = Convert(vCoreObj.CameraTarget, containerId: containerId);
                vBaseObj.IsConstrained = vCoreObj.IsConstrained;
                vBaseObj.ViewerReference = Convert(vCoreObj.ViewerReference, containerId: containerId);
                if (vBaseObj is Serialization.Json.Model.View viewBase)
                {
                    // A View without its own matrix takes the camera's. Its Target is set to the
                    // converted CameraTarget, so both fields refer to the same object.
                    if (viewBase.TransformationMatrix == null)
                        viewBase.TransformationMatrix = vCoreObj.Camera?.TransformationMatrix?.ToList();

                    viewBase.Target = vBaseObj.CameraTarget;
                }
            }

            // Each nullable visibility option becomes a nullable bool: Visible gives true, any
            // other value gives false, and null stays null. TypeVisibility and ObjectVisibility
            // are deferred LINQ queries, so they read the core lists when the JSON object is
            // enumerated, not here.
            if (serializableObj is Serialization.Json.Model.ISceneObjectVisibility soVisBaseObj && coreObj is Model.ISceneObjectVisibility soVisCoreObj)
            {
                soVisBaseObj.ClippingPlanesWithTransforms = soVisCoreObj.ClippingPlanesWithTransforms;
                soVisBaseObj.ClippingPlanesVisibility = soVisCoreObj.ClippingPlanesVisibility.HasValue ? soVisCoreObj.ClippingPlanesVisibility == Model.VisibilityOption.Visible : default(bool?);
                soVisBaseObj.ClippedObjectsVisibility = soVisCoreObj.ClippedObjectsVisibility.HasValue ? soVisCoreObj.ClippedObjectsVisibility == Model.VisibilityOption.Visible : default(bool?);
                soVisBaseObj.ShadowsVisibility = soVisCoreObj.ShadowsVisibility.HasValue ? soVisCoreObj.ShadowsVisibility == Model.VisibilityOption.Visible : default(bool?);
                soVisBaseObj.EdgesVisibility = soVisCoreObj.EdgesVisibility.HasValue ? soVisCoreObj.EdgesVisibility == Model.VisibilityOption.Visible : default(bool?);
                soVisBaseObj.TypeVisibility = soVisCoreObj.TypeVisibility?.Select(x => new JsonModel.TypeVisibility { ObjectType = (int)x.ObjectType, VisibilityOption = x.VisibilityOption == Model.VisibilityOption.Visible });
                soVisBaseObj.ObjectVisibility = soVisCoreObj.ObjectVisibility?.Select(x => new JsonModel.ObjectChainVisibility { ObjectChain = x.ObjectChain, VisibilityOption = x.VisibilityOption == Model.VisibilityOption.Visible });
                soVisBaseObj.CustomSceneVisibility = soVisCoreObj.CustomSceneVisibility;
                soVisBaseObj.VisibilityReference = Convert(soVisCoreObj.VisibilityReference, containerId: containerId);
            }

            // Display modes are written as enum numbers. The ambient occlusion modifier becomes
            // true only for On, false for any other value and null when unset. The type and object
            // display-mode sequences are also deferred queries.
            if (serializableObj is Serialization.Json.Model.ISceneObjectDisplay soDispBaseObj && coreObj is Model.ISceneObjectDisplay soDispCoreObj)
            {
                soDispBaseObj.DisplayMode = soDispCoreObj.SceneDisplayMode != null ? (int)soDispCoreObj.SceneDisplayMode : default(int?);
                soDispBaseObj.AmbientOcclusionDisplayModifier = soDispCoreObj.AmbientOcclusionDisplayModifier.HasValue ? soDispCoreObj.AmbientOcclusionDisplayModifier == Model.DisplayModifierOption.On : default(bool?);
                soDispBaseObj.TypeDisplayMode = soDispCoreObj.TypeDisplayMode?.Select(x => new JsonModel.TypeDisplayMode { ObjectType = (int)x.ObjectType, DisplayMode = (int)x.DisplayMode });
                soDispBaseObj.ObjectDisplayMode = soDispCoreObj.ObjectDisplayMode?.Select(x => new JsonModel.ObjectChainDisplayMode { ObjectChain = x.ObjectChain, DisplayMode = (int)x.DisplayMode });
                soDispBaseObj.CustomSceneDisplay = soDispCoreObj.CustomSceneDisplay;
                soDispBaseObj.DisplayReference = Convert(soDispCoreObj.DisplayReference, containerId: containerId);
            }

            // Child order comes from ContainedProperties.Order and is null when the object has no
            // contained properties.
            if (coreObj is Model.IContainedObject containedObj)
            {
                serializableObj.ChildOrder = containedObj?.ContainedProperties?.Order;
            }

            return serializableObj;
        }
    }
}
