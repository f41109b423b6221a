/*
 * Translates objects between the core Almetia model and its JSON wire model in both directions,
 * with one switch branch per object type. Core-to-JSON goes through the multi-argument Convert. It
 * settles the object id and external id first, recurses into children, points, targets and assets,
 * and then copies audit fields and representations after the switch. JSON-to-core has two paths:
 * the single-argument Convert resolves source properties and hands off to ConvertJsonObjectToCore,
 * while the full overload picks a native, external or id-less route from the ids it knows. View
 * names and camera settings have no core fields, so they travel as string entries in core
 * Properties, written by MergeViewProperties and parsed back in the core-to-JSON view branch. No
 * state is kept between calls, and ids come only from the input, the optional map service or
 * Guid.NewGuid.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Exceptions;
using Almetia.Core.Model;
using Almetia.Core.Services;
using Almetia.UserManagement.Common.Model;

using CoreAlmetiaAssetInstance = Almetia.Core.Model.Assets.AlmetiaAssetInstance;
using CoreAssetInstance = Almetia.Core.Model.Assets.AssetInstance;
using CoreExternalAssetInstance = Almetia.Core.Model.Assets.ExternalAssetInstance;
using CoreGeneratedStaticAsset = Almetia.Core.Model.Assets.GeneratedStaticAsset;
using CoreSketch = Almetia.Core.Model.Assets.Sketch;
using CoreStaticAsset = Almetia.Core.Model.Assets.StaticAsset;
using CoreThreeDModelDynamicAsset = Almetia.Core.Model.Assets.ThreeDModelDynamicAsset;
using CoreExternalProperties = Almetia.Core.Model.External.ExternalProperties;
using CoreAlmetiaDeletedObject = Almetia.Core.Model.AlmetiaDeletedObject;
using CoreAlmetiaLine = Almetia.Core.Model.Geometry.AlmetiaLine;
using CoreAlmetiaMesh = Almetia.Core.Model.Geometry.AlmetiaMesh;
using CoreAlmetiaPolyLine = Almetia.Core.Model.Geometry.AlmetiaPolyLine;
using CoreAlmetiaPoint = Almetia.Core.Model.Geometry.AlmetiaPoint;
using CoreBaseColor = Almetia.Core.Model.Geometry.BaseColor;
using CoreAlmetiaView = Almetia.Core.Model.AlmetiaView;
using CoreEcsObject = Almetia.Core.Model.EcsObject;
using CoreExternalPoint = Almetia.Core.Model.Geometry.ExternalPoint;
using CoreExternalLine = Almetia.Core.Model.Geometry.ExternalLine;
using CoreExternalMesh = Almetia.Core.Model.Geometry.ExternalMesh;
using CoreExternalPolyLine = Almetia.Core.Model.Geometry.ExternalPolyLine;
using CorePoint = Almetia.Core.Model.Geometry.Point;
using CoreLine = Almetia.Core.Model.Geometry.Line;
using CoreTextObject = Almetia.Core.Model.TextObject;
using CoreTransform = Almetia.Core.Model.Math.Transform;
using CoreExternalReference = Almetia.Core.Model.ExternalReference;
using CoreAlmetiaReference = Almetia.Core.Model.AlmetiaReference;
using CoreExternalDeletedObject = Almetia.Core.Model.ExternalDeletedObject;
using Unit = Almetia.Core.Model.Geometry.Unit;
using JsonAlmetiaAssetInstance = Almetia.Core.Serialization.Json.Model.Assets.AssetInstance;
using JsonGeneratedStaticAsset = Almetia.Core.Serialization.Json.Model.Assets.GeneratedStaticAsset;
using JsonSketch = Almetia.Core.Serialization.Json.Model.Assets.Sketch;
using JsonStaticAsset = Almetia.Core.Serialization.Json.Model.Assets.StaticAsset;
using JsonThreeDModelDynamicAsset = Almetia.Core.Serialization.Json.Model.Assets.ThreeDModelDynamicAsset;
using JsonAlmetiaDeletedObject = Almetia.Core.Serialization.Json.Model.DeletedObject;
using JsonAlmetiaLine = Almetia.Core.Serialization.Json.Model.Geometry.Line;
using JsonAlmetiaObject = Almetia.Core.Serialization.Json.Model.IAlmetiaObject;
using JsonAlmetiaPoint = Almetia.Core.Serialization.Json.Model.Geometry.Point;
using JsonAlmetiaPolyLine = Almetia.Core.Serialization.Json.Model.Geometry.PolyLine;
using JsonAlmetiaView = Almetia.Core.Serialization.Json.Model.View;
using JsonBaseColor = Almetia.Core.Serialization.Json.Model.Geometry.BaseColor;
using JsonBoard = Almetia.Core.Serialization.Json.Model.Board;
using JsonCamera = Almetia.Core.Serialization.Json.Model.Camera;
using JsonComment = Almetia.Core.Serialization.Json.Model.Comment;
using JsonDisplayable = Almetia.Core.Serialization.Json.Model.IDisplayable;
using JsonEcsObject = Almetia.Core.Serialization.Json.Model.EcsObject;
using JsonFrame = Almetia.Core.Serialization.Json.Model.Frame;
using JsonMesh = Almetia.Core.Serialization.Json.Model.Geometry.Mesh;
using JsonReference = Almetia.Core.Serialization.Json.Model.Reference;
using JsonRepresentable = Almetia.Core.Serialization.Json.Model.IRepresentable;
using JsonSketchFreehand = Almetia.Core.Serialization.Json.Model.SketchFreehand;
using JsonSketchLine = Almetia.Core.Serialization.Json.Model.SketchLine;
using JsonSketchRectangle = Almetia.Core.Serialization.Json.Model.SketchRectangle;
using JsonSourceProperties = Almetia.Core.Serialization.Json.Model.SourceProperties;
using JsonTextObject = Almetia.Core.Serialization.Json.Model.TextObject;
using JsonTransform = Almetia.Core.Serialization.Json.Model.Math.Transform;

namespace Almetia.Core.Serialization.Json.Converter
{
    /// <summary>
    /// Static and without mutable fields, so each result depends only on the arguments, the objects
    /// they reach and the helper converters it calls.
    /// </summary>
    public static class AlmetiaObjectConverter
    {
        /// <summary>
        /// Property keys that carry view data inside core Properties. The core-to-JSON view branch
        /// drops every core property whose key starts with "almetia", so a key that should survive
        /// as a plain property must not use that prefix.
        /// </summary>
        public const string ViewName = "almetia/view/name";
        /// <summary>
        /// Camera values are stored with double.ToString() in MergeViewProperties and read back
        /// with Double.Parse, and both use the current culture's number format.
        /// </summary>
        public const string CameraLeft = "almetia/camera/left";
        public const string CameraRight = "almetia/camera/right";
        public const string CameraTop = "almetia/camera/top";
        public const string CameraBottom = "almetia/camera/bottom";
        /// <summary>
        /// CameraNear is the deciding key: the core-to-JSON view branch builds a camera only when
        /// this entry exists, and then reads every other numeric camera key without checking that
        /// it is there.
        /// </summary>
        public const string CameraNear = "almetia/camera/near";
        public const string CameraFar = "almetia/camera/far";
        public const string CameraFov = "almetia/camera/fov";
        public const string CameraAspect = "almetia/camera/aspect";
        public const string CameraZoom = "almetia/camera/zoom";
        /// <summary>
        /// The one camera key that may be missing. Reading it falls back to "perspective", and
        /// MergeViewProperties skips it when the JSON value is null or empty.
        /// </summary>
        public const string CameraProjectionType = "almetia/camera/projectiontype";

        /// <summary>
        /// Single-argument entry point that needs no id map service. A missing AlmetiaObjectId is
        /// replaced by a fresh random Guid, so converting the same id-less JSON twice yields two
        /// different ids. Nested children converted through ConvertJsonObjectToCore come back
        /// through this overload, so they get fresh ids too.
        /// </summary>
        public static IAlmetiaObject Convert(JsonAlmetiaObject jsonObj)
        {
            // The id computed here is used by every branch of ConvertJsonObjectToCore except
            // three: lines and points look at jsonObj.AlmetiaObjectId directly, and transforms
            // never take an id.
            var almetiaObjectId = jsonObj.AlmetiaObjectId ?? Guid.NewGuid();

            SourceProperties coreSourceProperties = null;
            // A JSON SourceProperties block wins outright, and the flat ExternalId fields are read
            // only when it is absent.
            if (jsonObj.SourceProperties != null)
            {
                coreSourceProperties = SourcePropertiesConverter.Convert(jsonObj.SourceProperties);
            }
            else if (jsonObj.ExternalId != null || jsonObj.ExternalIdType != null)
            {
                // ExternalIds are still exclusively sent via ExternalId and ExternalIdType properties.
                coreSourceProperties =
                    SourcePropertiesConverter.Convert(new JsonSourceProperties()
                    {
                        SourceId = jsonObj.ExternalId,
                        SourceSystem = jsonObj.ExternalIdType ?? 0,
                        SourceTags = Array.Empty<uint>()
                    });
            }

            // The source properties resolved here are stored on the result later, and they also
            // decide whether an id-less point becomes external and which type an id-less line
            // gets.
            return ConvertJsonObjectToCore(jsonObj, almetiaObjectId, coreSourceProperties);
        }

        /// <summary>
        /// Core to JSON. A caller-supplied almetiaObjectId overrides the object's own ObjectId,
        /// and a supplied parentObjectId overrides the object's stored parent in most branches. A
        /// supplied modifiedTimestamp replaces the object's ModifiedTimestamp. Children of
        /// containers are converted recursively with this object's id as their parent.
        /// </summary>
        public static JsonAlmetiaObject Convert(IAlmetiaObject coreObj, Guid? almetiaObjectId = null, Guid? parentObjectId = null, DateTime? modifiedTimestamp = null)
        {
            // A null core object yields null instead of an exception.
            if (coreObj == null) return null;

            JsonAlmetiaObject jsonObj = null;
            // Used only as the source of a fallback id; objects without this interface cannot
            // supply one.
            var coreKnownAlmetiaObject = coreObj as IKnownAlmetiaObject;
            // Guid.Empty counts as "not supplied", so an explicit empty id never reaches the JSON
            // when the object knows its own id. Objects that are not IKnownAlmetiaObject keep a
            // null id.
            if (almetiaObjectId == null || almetiaObjectId == Guid.Empty)
            {
                // Don't defensively copy here as guids are immutable.
                if (coreKnownAlmetiaObject != null)
                    almetiaObjectId = coreKnownAlmetiaObject.ObjectId;
            }

            // Both stay null when the object carries no external identity, and
            // ApplySourceProperties then writes null ExternalId fields.
            string externalId = null;
            uint? externalIdType = null;
            // SourceProperties on a AlmetiaObjectBase take precedence over the IExternalObject
            // fields. An object that is both gets its external id from SourceProperties.
            if (coreObj is AlmetiaObjectBase coreAlmetiaObject && coreAlmetiaObject.SourceProperties != null)
            {
                externalId = coreAlmetiaObject.SourceProperties.SourceId;
                // SourceSystem is nullable, so the type can stay null even when a SourceId is
                // present.
                externalIdType = (uint?)coreAlmetiaObject.SourceProperties.SourceSystem;
            }
            else if (coreObj is IExternalObject coreExternalObject)
            {
                externalId = coreExternalObject.ExternalId;
                // Here the enum is cast to uint unconditionally, so an IExternalObject always
                // yields a non-null type, even when its ExternalId is null.
                externalIdType = (uint)coreExternalObject.ExternalIdType;
            }

            // fall back to external properties for a core Reference Object, as this reference type does not implement
            // the AlmetiaObjectBase type.
            if (externalId == null && coreObj is IExternalObject coreExRefObject)
            {
                // Covers an object whose SourceProperties lack a SourceId. Example:
                // SourceProperties { SourceId = null, SourceSystem = 3 } on an IExternalObject
                // with ExternalId "x" and type 5 gives externalId "x" and type 3, because ??=
                // keeps the type found first.
                externalId = coreExRefObject.ExternalId;
                externalIdType ??= (uint)coreExRefObject.ExternalIdType;
            }

            // A reference object will never have an either AlmetiaObject or ParentObject ID.
            if (almetiaObjectId == null && externalId == null) parentObjectId = null;

            // Converted once and shared by whichever branch runs; null core ExternalProperties
            // stay null in the JSON.
            var jsonExternalProps = coreObj.ExternalProperties != null ? ExternalPropertiesConverter.Convert(coreObj.ExternalProperties) : null;

            // The first matching case wins, so order matters: more specific types must come before
            // broad cases such as IReference or CorePoint. Types not listed reach the default case
            // and throw.
            switch (coreObj)
            {
                // The nested Asset is converted with its own ObjectId and no parent argument, so
                // it is not reparented under this instance. The Transform goes through this same
                // method with all defaults.
                case CoreAssetInstance coreAlmetiaAssetInstance:
                    jsonObj = ApplySourceProperties(new JsonAlmetiaAssetInstance()
                    {
                        Asset = coreAlmetiaAssetInstance.Asset == null ? null : Convert(coreAlmetiaAssetInstance.Asset, (coreAlmetiaAssetInstance.Asset as IKnownAlmetiaObject)?.ObjectId, null, null),
                        Transform = coreAlmetiaAssetInstance.Transform == null ? null : Convert(coreAlmetiaAssetInstance.Transform) as JsonTransform,
                        Plane = coreAlmetiaAssetInstance.Plane,
                        AlmetiaObjectId = almetiaObjectId,
                        Name = coreAlmetiaAssetInstance.Name,
                        ParentObjectId = parentObjectId ?? coreAlmetiaAssetInstance.ParentObjectId,
                        Properties = coreAlmetiaAssetInstance.Properties,
                        TransformationMatrix = coreAlmetiaAssetInstance.TransformationMatrix?.ToList(),
                        Order = coreAlmetiaAssetInstance.Order,
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, coreAlmetiaAssetInstance.SourceProperties);
                    break;
                // Children are converted with this board's id as their parent argument, and if
                // that id is null they fall back to their own stored parents. The board's own
                // parent comes only from the argument, and a null child list becomes an empty
                // list.
                case Board coreBoard:
                    jsonObj = ApplySourceProperties(new JsonBoard()
                    {
                        Name = coreBoard.Name,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = coreBoard.AlmetiaObjects != null ?
                                      coreBoard.AlmetiaObjects.Select(o => Convert(o, parentObjectId: almetiaObjectId)).ToList() :
                                      new List<JsonAlmetiaObject>(),
                        ParentObjectId = parentObjectId,
                        Properties = coreBoard.Properties,
                        TransformationMatrix = coreBoard.TransformationMatrix?.ToList(),
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, coreBoard.SourceProperties);
                    break;
                // Same shape as the board branch: children are reparented to this id, the parent
                // comes only from the argument, and null children become an empty list.
                case CoreThreeDModelDynamicAsset threeDModelDynamicAsset:
                    jsonObj = ApplySourceProperties(new JsonThreeDModelDynamicAsset
                    {
                        Name = threeDModelDynamicAsset.Name,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = threeDModelDynamicAsset.AlmetiaObjects != null ?
                                      threeDModelDynamicAsset.AlmetiaObjects.Select(o => Convert(o, parentObjectId: almetiaObjectId)).ToList() :
                                      new List<JsonAlmetiaObject>(),
                        ParentObjectId = parentObjectId,
                        Properties = threeDModelDynamicAsset.Properties,
                        TransformationMatrix = threeDModelDynamicAsset.TransformationMatrix?.ToList(),
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, threeDModelDynamicAsset.SourceProperties);
                    break;
                // The position fields are always written as zero. Unlike boards, an empty or null
                // child list is written as null rather than as an empty list. ImageType is the
                // numeric MIME code derived from the MimeType string.
                case CoreStaticAsset staticAsset:
                    jsonObj = ApplySourceProperties(new JsonStaticAsset
                    {
                        X = 0,
                        Y = 0,
                        ZRotation = 0,
                        Base64Data = staticAsset.Base64Data,
                        AlmetiaObjects = staticAsset.AlmetiaObjects != null && staticAsset.AlmetiaObjects.Any() ?
                                      staticAsset.AlmetiaObjects.Select(o => Convert(o, parentObjectId: almetiaObjectId)).ToList() :
                                      null,
                        ImageType = (ushort)staticAsset.MimeType.ToMimeType(),
                        Name = staticAsset.Name,
                        ParentObjectId = parentObjectId,
                        Properties = staticAsset.Properties,
                        TransformationMatrix = staticAsset.TransformationMatrix?.ToList(),
                        AlmetiaObjectId = almetiaObjectId,
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, staticAsset.SourceProperties);
                    break;
                // Generated assets copy their generation metadata as it is and, like static
                // assets, write null for an empty child list.
                case CoreGeneratedStaticAsset generatedAsset:
                    jsonObj = ApplySourceProperties(new JsonGeneratedStaticAsset
                    {
                        GeneratingService = generatedAsset.GeneratingService,
                        GeneratingChangesetId = generatedAsset.GeneratingChangesetId,
                        GeneratingInputProperties = generatedAsset.GeneratingInputProperties,
                        GeneratedOutputProperties = generatedAsset.GeneratedOutputProperties,
                        ReferencedObjects = generatedAsset.ReferencedObjects,
                        AlmetiaObjects = generatedAsset.AlmetiaObjects != null && generatedAsset.AlmetiaObjects.Any() ?
                                      generatedAsset.AlmetiaObjects.Select(o => Convert(o, parentObjectId: almetiaObjectId)).ToList() :
                                      null,
                        Name = generatedAsset.Name,
                        ParentObjectId = parentObjectId,
                        Properties = generatedAsset.Properties,
                        TransformationMatrix = generatedAsset.TransformationMatrix?.ToList(),
                        AlmetiaObjectId = almetiaObjectId,
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, generatedAsset.SourceProperties);
                    break;
                // No ParentObjectId is written for sketches, neither from the argument nor from
                // the sketch.
                case CoreSketch sketch:
                    jsonObj = ApplySourceProperties(new JsonSketch
                    {
                        Name = sketch.Name,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = sketch.AlmetiaObjects != null ?
                                      sketch.AlmetiaObjects.Select(o => Convert(o, parentObjectId: almetiaObjectId)).ToList() :
                                      new List<JsonAlmetiaObject>(),
                        Properties = sketch.Properties,
                        TransformationMatrix = sketch.TransformationMatrix?.ToList(),
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, sketch.SourceProperties);
                    break;
                // Frames use the argument parent first and the stored parent second, unlike boards
                // and assets, which use only the argument.
                case Frame frame:
                    jsonObj = ApplySourceProperties(new JsonFrame
                    {
                        Name = frame.Name,
                        AlmetiaObjectId = almetiaObjectId,
                        AlmetiaObjects = frame.AlmetiaObjects != null ?
                                      frame.AlmetiaObjects.Select(o => Convert(o, parentObjectId: almetiaObjectId)).ToList() :
                                      new List<JsonAlmetiaObject>(),
                        Width = frame.Width,
                        Height = frame.Height,
                        Plane = frame.Plane,
                        ParentObjectId = parentObjectId ?? frame.ParentObjectId,
                        Properties = frame.Properties,
                        TransformationMatrix = frame.TransformationMatrix?.ToList(),
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, frame.SourceProperties);
                    break;
                // The view's name and camera values live in core Properties under the almetia/…
                // keys defined above. They are parsed back out here and then removed from the
                // plain Properties copy.
                case CoreAlmetiaView coreView:
                    // Properties is read without a null check, so a view must carry a dictionary.
                    // Once CameraNear is present, every other numeric camera key must exist and
                    // parse, or the indexer or Double.Parse throws. The camera reuses the view's
                    // TransformationMatrix, and the Target is converted with the view's parent
                    // argument.
                    jsonObj = ApplySourceProperties(new JsonAlmetiaView()
                    {
                        Name = coreView.Properties.GetValueOrDefault(ViewName),
                        Target = coreView.Target == null ? null : Convert(coreView.Target, parentObjectId: parentObjectId),
                        Camera = !coreView.Properties.ContainsKey(CameraNear) ? null : new JsonCamera
                        {
                            TransformationMatrix = coreView.TransformationMatrix?.ToList(),
                            Near = Double.Parse(coreView.Properties[CameraNear]),
                            Left = Double.Parse(coreView.Properties[CameraLeft]),
                            Right = Double.Parse(coreView.Properties[CameraRight]),
                            Top = Double.Parse(coreView.Properties[CameraTop]),
                            Bottom = Double.Parse(coreView.Properties[CameraBottom]),
                            Far = Double.Parse(coreView.Properties[CameraFar]),
                            Fov = Double.Parse(coreView.Properties[CameraFov]),
                            Aspect = Double.Parse(coreView.Properties[CameraAspect]),
                            Zoom = Double.Parse(coreView.Properties[CameraZoom]),
                            ProjectionType = coreView.Properties.GetValueOrDefault(CameraProjectionType) ?? "perspective",
                        },
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = parentObjectId ?? coreView.ParentObjectId,
                        Properties = coreView.Properties.Where(x => !x.Key.StartsWith("almetia")).ToDictionary(x => x.Key, x => x.Value),
                        TransformationMatrix = coreView.TransformationMatrix?.ToList(),
                        Snapshot = coreView.Snapshot,
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, coreView.SourceProperties);
                    break;
                // Contents are passed through unchanged. The parent is the argument, or else the
                // stored one.
                case CoreEcsObject coreEcs:
                    jsonObj = ApplySourceProperties(new JsonEcsObject
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Contents = coreEcs.Contents,
                        ParentObjectId = parentObjectId ?? coreEcs.ParentObjectId,
                        Properties = coreEcs.Properties,
                        TransformationMatrix = coreEcs.TransformationMatrix?.ToList(),
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, coreEcs.SourceProperties);
                    break;
                // Each style component is converted on its own; a null Styles collection stays
                // null.
                case CoreTextObject textObject:
                    jsonObj = ApplySourceProperties(new JsonTextObject
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Content = textObject.Content,
                        Width = textObject.Width,
                        Plane = textObject.Plane,
                        Styles = textObject.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        ParentObjectId = parentObjectId ?? textObject.ParentObjectId,
                        Properties = textObject.Properties,
                        TransformationMatrix = textObject.TransformationMatrix?.ToList(),
                        Order = textObject.Order,
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, textObject.SourceProperties);
                    break;
                // A transform's parent comes only from the argument. When the flat
                // TransformationMatrix is null, it is built by flattening TransformMatrix row by
                // row, so [[1,0],[0,1]] becomes [1,0,0,1].
                case CoreTransform transform:
                    jsonObj = ApplySourceProperties(new JsonTransform
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = parentObjectId,
                        TransformMatrix = transform.TransformMatrix,
                        Properties = transform.Properties,
                        TransformationMatrix = transform.TransformationMatrix?.ToList() ?? transform.TransformMatrix?.SelectMany(v => v).ToList(),
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, transform.SourceProperties);
                    break;
                // Carries only identity, parent and the deleted object's type. Deleted objects
                // also skip the audit fields written after the switch.
                case CoreAlmetiaDeletedObject almetiaDeleted:
                    jsonObj = ApplySourceProperties(new JsonAlmetiaDeletedObject
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = parentObjectId ?? almetiaDeleted.ParentObjectId,
                        DeletedAlmetiaObjectType = almetiaDeleted.DeletedAlmetiaObjectType,
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, almetiaDeleted.SourceProperties);
                    break;
                // External deletions map to the same JSON type as native ones but without
                // DeletedAlmetiaObjectType. Only their id and external fields tell them apart.
                case CoreExternalDeletedObject externalDeleted:
                    jsonObj = ApplySourceProperties(new JsonAlmetiaDeletedObject
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        ParentObjectId = parentObjectId ?? externalDeleted.ParentObjectId,
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, externalDeleted.SourceProperties);
                    break;
                // Catches every IReference not matched above. No parent is written, and source
                // properties are read only if the reference also derives from AlmetiaObjectBase.
                case IReference core:
                    // The resolved id may be null here, and then only the external fields identify
                    // the reference.
                    jsonObj = ApplySourceProperties(new JsonReference
                    {
                        AlmetiaObjectId = almetiaObjectId ?? null,
                        TransformationMatrix = core.TransformationMatrix?.ToList(),
                        ExternalProperties = jsonExternalProps,
                        Properties = core.Properties,
                    }, externalId, externalIdType, (core as AlmetiaObjectBase)?.SourceProperties);
                    break;
                // The target is converted recursively with the comment's parent argument, not with
                // the comment's own id.
                case AlmetiaComment coreComment:
                    jsonObj = ApplySourceProperties(new JsonComment
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Content = coreComment.Content,
                        Target = coreComment.Target != null ? Convert(coreComment.Target, parentObjectId: parentObjectId) : null,
                        TargetTransformationMatrix = coreComment.TargetTransformationMatrix?.ToList(),
                        ParentObjectId = parentObjectId ?? coreComment.ParentObjectId,
                        Properties = coreComment.Properties,
                        TransformationMatrix = coreComment.TransformationMatrix?.ToList(),
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, coreComment.SourceProperties);
                    break;
                // Points take their id only from a CoreAlmetiaPoint. The almetiaObjectId
                // argument is ignored, so plain points are written with a null id.
                case CorePoint corePoint:
                    // Built without ApplySourceProperties at first so that the external fields can
                    // be chosen below.
                    jsonObj = new JsonAlmetiaPoint
                    {
                        AlmetiaObjectId = (corePoint as CoreAlmetiaPoint)?.ObjectId ?? null,
                        X = corePoint.X,
                        Y = corePoint.Y,
                        Z = corePoint.Z,
                        Unit = (byte)corePoint.Unit,
                        ParentObjectId = parentObjectId ?? corePoint.ParentObjectId,
                        Properties = corePoint.Properties,
                        TransformationMatrix = corePoint.TransformationMatrix?.ToList(),
                        ExternalProperties = jsonExternalProps,
                    };
                    // A CoreExternalPoint's own ExternalId and type override the flat external
                    // fields resolved at the top. When the point also has SourceProperties, their
                    // values still win inside the JSON SourceProperties block built by
                    // CreateSourceProperties.
                    var extP = corePoint as CoreExternalPoint;
                    jsonObj = ApplySourceProperties(jsonObj,
                        externalId: extP is not null ? extP.ExternalId : externalId,
                        externalType: extP is not null ? (uint)extP.ExternalIdType : externalIdType,
                        corePoint.SourceProperties);
                    break;
                // As with points, the id comes only from a CoreAlmetiaLine. Start and End are
                // converted with no parent argument, so each keeps its stored parent, and the
                // casts expect both to come back as JSON points.
                case CoreLine line:
                    jsonObj = ApplySourceProperties(new JsonAlmetiaLine
                    {
                        AlmetiaObjectId = (line as CoreAlmetiaLine)?.ObjectId ?? null,
                        Start = (JsonAlmetiaPoint)Convert(line.Start),
                        End = (JsonAlmetiaPoint)Convert(line.End),
                        ParentObjectId = parentObjectId ?? line.ParentObjectId,
                        Properties = line.Properties,
                        TransformationMatrix = line.TransformationMatrix?.ToList(),
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, line.SourceProperties);
                    break;
                // The three sketch shape branches copy the same fields, and rectangles add Length
                // and Width. Geometry and UserPoints are passed through unchanged.
                case SketchLine sketchLine:
                    jsonObj = ApplySourceProperties(new JsonSketchLine
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        UserPoints = sketchLine.UserPoints,
                        SketchTransform = sketchLine.SketchTransform,
                        Plane = sketchLine.Plane,
                        Styles = sketchLine.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        Properties = sketchLine.Properties,
                        TransformationMatrix = sketchLine.TransformationMatrix?.ToList(),
                        Geometry = sketchLine.Geometry,
                        ParentObjectId = parentObjectId ?? sketchLine.ParentObjectId,
                        Order = sketchLine.Order,
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, sketchLine.SourceProperties);
                    break;
                case SketchFreehand sketchFreehand:
                    jsonObj = ApplySourceProperties(new JsonSketchFreehand
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        UserPoints = sketchFreehand.UserPoints,
                        SketchTransform = sketchFreehand.SketchTransform,
                        Plane = sketchFreehand.Plane,
                        Styles = sketchFreehand.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        Properties = sketchFreehand.Properties,
                        TransformationMatrix = sketchFreehand.TransformationMatrix?.ToList(),
                        Geometry = sketchFreehand.Geometry,
                        ParentObjectId = parentObjectId ?? sketchFreehand.ParentObjectId,
                        Order = sketchFreehand.Order,
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, sketchFreehand.SourceProperties);
                    break;
                case SketchRectangle sketchRectangle:
                    jsonObj = ApplySourceProperties(new JsonSketchRectangle
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        UserPoints = sketchRectangle.UserPoints,
                        SketchTransform = sketchRectangle.SketchTransform,
                        Plane = sketchRectangle.Plane,
                        Length = sketchRectangle.Length,
                        Width = sketchRectangle.Width,
                        Styles = sketchRectangle.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        Properties = sketchRectangle.Properties,
                        TransformationMatrix = sketchRectangle.TransformationMatrix?.ToList(),
                        Geometry = sketchRectangle.Geometry,
                        ParentObjectId = parentObjectId ?? sketchRectangle.ParentObjectId,
                        Order = sketchRectangle.Order,
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, sketchRectangle.SourceProperties);
                    break;
                // Points are converted one by one through this method with no parent argument; a
                // null Points array stays null.
                case CoreAlmetiaPolyLine polyLine:
                    jsonObj = ApplySourceProperties(new JsonAlmetiaPolyLine
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Points = polyLine.Points?.Select(p => (JsonAlmetiaPoint)Convert(p)).ToArray(),
                        Unit = (byte)polyLine.Unit,
                        Properties = polyLine.Properties,
                        TransformationMatrix = polyLine.TransformationMatrix?.ToList(),
                        ParentObjectId = parentObjectId ?? polyLine.ParentObjectId,
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, polyLine.SourceProperties);
                    break;
                // Produces the same JSON polyline type as the native case; only the id and
                // external fields distinguish the two.
                case CoreExternalPolyLine extPolyLine:
                    jsonObj = ApplySourceProperties(new JsonAlmetiaPolyLine
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Points = extPolyLine.Points?.Select(p => (JsonAlmetiaPoint)Convert(p)).ToArray(),
                        Unit = (byte)extPolyLine.Unit,
                        Properties = extPolyLine.Properties,
                        TransformationMatrix = extPolyLine.TransformationMatrix?.ToList(),
                        ParentObjectId = parentObjectId ?? extPolyLine.ParentObjectId,
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, extPolyLine.SourceProperties);
                    break;
                // Meshes ignore the parentObjectId argument and always write the stored parent.
                // The base colour's MapId is written as Map.
                case CoreAlmetiaMesh mesh:
                    jsonObj = ApplySourceProperties(new JsonMesh
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Vertices = mesh.Vertices,
                        Faces = mesh.Faces,
                        Colors = mesh.Colors,
                        TextureCoords = mesh.TextureCoords,
                        Unit = (byte)mesh.Unit,
                        BaseColor = mesh.BaseColor != null ? new JsonBaseColor
                        {
                            Color = mesh.BaseColor.Color,
                            ColorSpace = mesh.BaseColor.ColorSpace,
                            Map = mesh.BaseColor.MapId
                        } : null,
                        Opacity = mesh.Opacity,
                        Properties = mesh.Properties,
                        TransformationMatrix = mesh.TransformationMatrix?.ToList(),
                        ParentObjectId = mesh.ParentObjectId,
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, mesh.SourceProperties);
                    break;
                // Same mapping as the native mesh, and it also ignores the parent argument.
                case CoreExternalMesh extMesh:
                    jsonObj = ApplySourceProperties(new JsonMesh
                    {
                        AlmetiaObjectId = almetiaObjectId,
                        Vertices = extMesh.Vertices,
                        Faces = extMesh.Faces,
                        Colors = extMesh.Colors,
                        TextureCoords = extMesh.TextureCoords,
                        Unit = (byte)extMesh.Unit,
                        BaseColor = extMesh.BaseColor != null ? new JsonBaseColor
                        {
                            Color = extMesh.BaseColor.Color,
                            ColorSpace = extMesh.BaseColor.ColorSpace,
                            Map = extMesh.BaseColor.MapId
                        } : null,
                        Opacity = extMesh.Opacity,
                        Properties = extMesh.Properties,
                        TransformationMatrix = extMesh.TransformationMatrix?.ToList(),
                        ParentObjectId = extMesh.ParentObjectId,
                        ExternalProperties = jsonExternalProps,
                    }, externalId, externalIdType, extMesh.SourceProperties);
                    break;
                default:
                    // Any core type with no case above ends here with an exception rather than a
                    // null result.
                    throw new AlmetiaObjectJsonConverterException($"Cannot convert from {coreObj.GetType()} to IAlmetiaObject.");
            }

            if (jsonObj == null) return null;

            // External and deleted objects get no author, user names or timestamps. Author and
            // CreatedBy both receive the creator's display name, and a supplied modifiedTimestamp
            // replaces the object's own.
            if (!(coreObj is IExternalObject) && !(coreObj is IDeletedObject))
            {
                jsonObj.Author = coreObj.CreatedByUser?.DisplayName;
                jsonObj.CreatedBy = coreObj.CreatedByUser?.DisplayName;
                jsonObj.ModifiedBy = coreObj.ModifiedByUser?.DisplayName;
                jsonObj.CreatedTimestamp = coreObj.CreatedTimestamp;
                jsonObj.ModifiedTimestamp = modifiedTimestamp ?? coreObj.ModifiedTimestamp;
            }

            // A thumbnail is copied only when both sides support one and the core value is
            // non-null. Otherwise the JSON thumbnail keeps whatever the new object started with.
            if (jsonObj is JsonDisplayable jsDisplayable
                && coreObj is IDisplayable coreDisplayable
                && coreDisplayable.Thumbnail != null)
            {
                jsDisplayable.Thumbnail = RepresentationConverter.Convert(coreDisplayable.Thumbnail);
            }

            // Representations are appended, and the list is created on first use. An object of
            // both kinds gets its blob representations first and its mapped ones after, in one
            // list.
            if (jsonObj is JsonRepresentable jsRepresentable)
                if (coreObj is IPropertyBlobRepresentable coreRep && coreRep.PropertyBlobRepresentations != null)
                    (jsRepresentable.Representations ??= new()).AddRange(coreRep.PropertyBlobRepresentations.Select(RepresentationConverter.Convert).ToList());

            // The reverse direction, ConvertJsonRepresentations, fills only
            // PropertyBlobRepresentations, so mapped representations written here come back, if at
            // all, as blob representations.
            if (jsonObj is JsonRepresentable jsRepresentable2)
                if (coreObj is IMappedRepresentable coreRep && coreRep.MappedRepresentations != null)
                    (jsRepresentable2.Representations ??= new()).AddRange(coreRep.MappedRepresentations.Select(RepresentationConverter.Convert).ToList());

            return jsonObj;
        }

        /// <summary>
        /// Full JSON-to-core overload. Explicit timestamp and user arguments win over the JSON
        /// values. The id map service lets objects that carry only an external id receive a stable
        /// Almetia id. The externalProperties argument is a fallback that the JSON's own
        /// ExternalProperties replace.
        /// </summary>
        public static IAlmetiaObject Convert(JsonAlmetiaObject jsonObject, DateTime? modifiedTimestamp = null, DateTime? createdTimestamp = null,
            User createdBy = null, User modifiedBy = null, Guid? parentObjectId = null, IExternalObjectIdMapService externalIdMapService = null, 
            CoreExternalProperties externalProperties = null, Guid? changeSetId = null)
        {
            if (jsonObject == null) return null;

            // The id prefers SourceProperties.SourceId and falls back to ExternalId, but when that
            // block exists the type is taken only from it. Example: SourceProperties with no
            // SourceId or SourceSystem, plus ExternalId "a" and ExternalIdType 2, give id "a" and
            // a null type, so neither the map service nor the external route applies.
            var externalId = jsonObject.SourceProperties?.SourceId ?? jsonObject.ExternalId;
            ExternalIdType? externalIdType = jsonObject.SourceProperties == null ? (ExternalIdType?)jsonObject.ExternalIdType : (ExternalIdType?)jsonObject.SourceProperties.SourceSystem;
            var almetiaObjectId = jsonObject.AlmetiaObjectId;

            // if the coreObject Id is empty, see if we can derive one based on the external information
            // provided and the supplied map service.  This allows external objects to come in minus their
            // Almetia guid.
            if (almetiaObjectId == null && externalId != null && externalIdType != null && externalIdMapService != null)
            {
                // Only runs when all three of id, type and service are present. The mapped id then
                // routes the object through the Almetia-id branch below, even though it arrived
                // as external.
                almetiaObjectId = externalIdMapService.GetOrCreateAlmetiaObjectId(externalId, externalIdType.Value);
            }

            // The argument acts as a default; JSON ExternalProperties, when present, replace it
            // entirely rather than merging with it.
            var coreExternalProperties = externalProperties;
            if (jsonObject.ExternalProperties != null)
            {
                coreExternalProperties = ExternalPropertiesConverter.Convert(jsonObject.ExternalProperties);
            }

            IAlmetiaObject coreObj = null;
            // There are three routes. If a Almetia id is known, the object becomes a native
            // object. If only a complete external id and type are known, it becomes an external
            // object. If neither is known, only points and transforms are accepted.
            if (almetiaObjectId.HasValue)
            {
                // Nested children are converted with no timestamps, users or parent argument. Only
                // the map service and changeSetId are passed down, so children do not inherit this
                // object's audit data.
                switch (jsonObject)
                {
                    // The deleted object's own JSON parent wins over the argument here, which is
                    // the reverse of the core-to-JSON direction.
                    case JsonAlmetiaDeletedObject j:
                        coreObj = new CoreAlmetiaDeletedObject
                        {
                            ObjectId = almetiaObjectId!.Value,
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            DeletedAlmetiaObjectType = j.DeletedAlmetiaObjectType,
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // References take no parent. A JSON reference that gained its id from the map
                    // service becomes a native reference, not an external one.
                    case JsonReference j:
                        coreObj = new CoreAlmetiaReference()
                        {
                            ObjectId = almetiaObjectId!.Value,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // The PropertyBlobRepresentations mapped here are replaced afterwards by
                    // ConvertJsonRepresentations when the JSON type is representable and the core
                    // type is blob-representable.
                    case JsonStaticAsset j:
                        coreObj = new CoreStaticAsset
                        {
                            ObjectId = almetiaObjectId!.Value,
                            AlmetiaObjects = j.AlmetiaObjects?.Select(o => Convert(o, null, null, null, null, null, externalIdMapService, null, changeSetId)).ToList() ?? new List<IAlmetiaObject>(),
                            Base64Data = j.Base64Data,
                            MimeType = j.ImageType == null ? null : MimeExtensions.ToMimeString(j.ImageType),
                            Name = j.Name,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            PropertyBlobRepresentations = j.Representations?.Select(r => new Representation
                            {
                                RepresentationId = r.RepresentationId,
                                MimeType = r.MimeType,
                                Tags = r.Tags,
                            }).ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // A null child list becomes an empty list on this path, whereas
                    // ConvertJsonObjectToCore leaves it null.
                    case JsonThreeDModelDynamicAsset j:
                        coreObj = new CoreThreeDModelDynamicAsset
                        {
                            ObjectId = almetiaObjectId!.Value,
                            AlmetiaObjects = j.AlmetiaObjects?.Select(o => Convert(o, null, null, null, null, null, externalIdMapService, null, changeSetId)).ToList() ?? new List<IAlmetiaObject>(),
                            Name = j.Name,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // Like the static asset, the representations set here can be replaced by
                    // ConvertJsonRepresentations after the switch.
                    case JsonGeneratedStaticAsset j:
                        coreObj = new CoreGeneratedStaticAsset
                        {
                            ObjectId = almetiaObjectId!.Value,
                            AlmetiaObjects = j.AlmetiaObjects?.Select(o => Convert(o, null, null, null, null, null, externalIdMapService, null, changeSetId)).ToList() ?? new List<IAlmetiaObject>(),
                            Name = j.Name,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            PropertyBlobRepresentations = j.Representations?.Select(r => new Representation
                            {
                                RepresentationId = r.RepresentationId,
                                MimeType = r.MimeType,
                                Tags = r.Tags,
                            }).ToArray(),
                            GeneratingService = j.GeneratingService,
                            GeneratingInputProperties = j.GeneratingInputProperties,
                            GeneratedOutputProperties = j.GeneratedOutputProperties,
                            ReferencedObjects = j.ReferencedObjects,
                            GeneratingChangesetId = j.GeneratingChangesetId,
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // Boards take no parent on this path, neither from the JSON nor from the
                    // argument.
                    case JsonBoard j:
                        coreObj = new Board
                        {
                            ObjectId = almetiaObjectId!.Value,
                            Name = j.Name,
                            AlmetiaObjects = j.AlmetiaObjects?.Select(o => Convert(o, null, null, null, null, null, externalIdMapService, null, changeSetId)).ToList() ?? new List<IAlmetiaObject>(),
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // Matches a line whose JSON had no Almetia id but gained one from the map
                    // service. It stays an external line and the mapped id is not stored. It must
                    // stay above the unguarded line case.
                    case JsonAlmetiaLine j when (j.AlmetiaObjectId == null):
                        // Start and End are converted with the same service, so each point
                        // resolves its own identity independently of the line.
                        coreObj = new CoreExternalLine
                        {
                            ExternalId = externalId,
                            ExternalIdType = externalIdType ?? default,
                            Start = (CorePoint)Convert(j.Start, null, null, null, null, null, externalIdMapService, null, changeSetId),
                            End = (CorePoint)Convert(j.End, null, null, null, null, null, externalIdMapService, null, changeSetId),
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    case JsonAlmetiaLine j:
                        // Here j.AlmetiaObjectId is non-null because the guarded case above took
                        // the null one, so it equals the resolved id.
                        coreObj = new CoreAlmetiaLine
                        {
                            ObjectId = j.AlmetiaObjectId!.Value,
                            Start = (CorePoint) Convert(j.Start, null, null, null, null, null, externalIdMapService, null, changeSetId),
                            End = (CorePoint) Convert(j.End, null, null, null, null, null, externalIdMapService, null, changeSetId),
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // Points receive the map service but not changeSetId.
                    case JsonAlmetiaPolyLine j:
                        coreObj = new CoreAlmetiaPolyLine
                        {
                            ObjectId = almetiaObjectId!.Value,
                            Points = j.Points?.Select(p => (CorePoint)Convert(p, null, null, null, null, null, externalIdMapService)).ToArray(),
                            Unit = (Unit)j.Unit,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // Mesh base colour Map becomes MapId; representations may be replaced after
                    // the switch as for assets.
                    case JsonMesh j:
                        coreObj = new CoreAlmetiaMesh
                        {
                            ObjectId = almetiaObjectId!.Value,
                            Vertices = j.Vertices,
                            Faces = j.Faces,
                            Colors = j.Colors,
                            TextureCoords = j.TextureCoords,
                            Unit = (Unit)j.Unit,
                            BaseColor = j.BaseColor is null ? null : new CoreBaseColor
                            {
                                Color = j.BaseColor.Color,
                                ColorSpace = j.BaseColor.ColorSpace,
                                MapId = j.BaseColor.Map
                            },
                            Opacity = j.Opacity,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            PropertyBlobRepresentations = j.Representations?.Select(r => new Representation
                            {
                                RepresentationId = r.RepresentationId,
                                MimeType = r.MimeType,
                                Tags = r.Tags,
                            }).ToArray(),
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // Comment targets are converted recursively and may be any object type this
                    // method supports.
                    case JsonComment j:
                        coreObj = new AlmetiaComment
                        {
                            ObjectId = almetiaObjectId!.Value,
                            Content = j.Content,
                            Target = j.Target != null ? Convert(j.Target, null, null, null, null, null, externalIdMapService, null, changeSetId) : null,
                            TargetTransformationMatrix = j.TargetTransformationMatrix?.ToArray(),
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // Frame dimensions and plane are copied as they are, and the JSON parent wins
                    // over the argument.
                    case JsonFrame j:
                        coreObj = new Frame
                        {
                            ObjectId = almetiaObjectId!.Value,
                            Name = j.Name,
                            AlmetiaObjects = j.AlmetiaObjects?.Select(o => Convert(o, null, null, null, null, null, externalIdMapService, null, changeSetId)).ToList() ?? new List<IAlmetiaObject>(),
                            Width = j.Width,
                            Height = j.Height,
                            Plane = j.Plane,
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // The Transform is converted through the single-argument overload, so it
                    // bypasses the map service and the routes below. The Asset uses this overload
                    // with the service.
                    case JsonAlmetiaAssetInstance j:
                        coreObj = new CoreAlmetiaAssetInstance
                        {
                            ObjectId = almetiaObjectId!.Value,
                            Asset = j.Asset == null ? null : Convert(j.Asset, externalIdMapService: externalIdMapService, changeSetId: changeSetId),
                            Transform = j.Transform != null ? Convert(j.Transform) as CoreTransform : null,
                            Plane = j.Plane,
                            Name = j.Name,
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            Order = j.Order,
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    case JsonSketch j:
                        coreObj = new CoreSketch
                        {
                            ObjectId = almetiaObjectId!.Value,
                            Name = j.Name,
                            AlmetiaObjects = j.AlmetiaObjects?.Select(o => Convert(o, null, null, null, null, null, externalIdMapService, null, changeSetId)).ToList() ?? new List<IAlmetiaObject>(),
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // Name and camera fields are folded into Properties under the almetia/… keys.
                    // The view's own TransformationMatrix wins, and the camera's matrix is used
                    // only when the view has none.
                    case JsonAlmetiaView j:
                        coreObj = new CoreAlmetiaView
                        {
                            ObjectId = almetiaObjectId!.Value,
                            Target = j.Target != null ? Convert(j.Target, null, null, null, null, null, externalIdMapService, null, changeSetId) : null,
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            Properties = MergeViewProperties(j.Properties, j.Camera, j.Name),
                            TransformationMatrix = (j.TransformationMatrix ?? j.Camera?.TransformationMatrix)?.ToArray(),
                            Snapshot = j.Snapshot,
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    case JsonEcsObject j:
                        coreObj = new CoreEcsObject
                        {
                            ObjectId = almetiaObjectId!.Value,
                            Contents = j.Contents,
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    case JsonTextObject j:
                        coreObj = new CoreTextObject
                        {
                            ObjectId = almetiaObjectId!.Value,
                            Content = j.Content,
                            Width = j.Width,
                            Plane = j.Plane,
                            Styles = j.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            Order = j.Order,
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // The three point cases must keep this order, because the last one
                    // dereferences AlmetiaObjectId and relies on the two guarded cases having
                    // taken the null id.
                    case JsonAlmetiaPoint j when (j.AlmetiaObjectId == null && externalId == null && externalIdType == null):
                        coreObj = new CorePoint
                        {
                            X = j.X,
                            Y = j.Y,
                            Z = j.Z,
                            Unit = (Unit)j.Unit,
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // Reached when the point's id came from the map service; the mapped id is not
                    // stored and the point stays external.
                    case JsonAlmetiaPoint j when (j.AlmetiaObjectId == null):
                        coreObj = new CoreExternalPoint
                        {
                            ExternalId = externalId ?? string.Empty,
                            ExternalIdType = externalIdType ?? default,
                            X = j.X,
                            Y = j.Y,
                            Z = j.Z,
                            Unit = (Unit)j.Unit,
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    case JsonAlmetiaPoint j:
                        coreObj = new CoreAlmetiaPoint
                        {
                            ObjectId = j.AlmetiaObjectId!.Value,
                            X = j.X,
                            Y = j.Y,
                            Z = j.Z,
                            Unit = (Unit)j.Unit,
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // Sketch shapes pass UserPoints, Geometry and SketchTransform through
                    // unchanged and convert each style separately.
                    case JsonSketchLine j:
                        coreObj = new SketchLine
                        {
                            ObjectId = almetiaObjectId!.Value,
                            UserPoints = j.UserPoints,
                            SketchTransform = j.SketchTransform,
                            Plane = j.Plane,
                            Styles = j.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            Geometry = j.Geometry,
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            Order = j.Order,
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    case JsonSketchFreehand j:
                        coreObj = new SketchFreehand
                        {
                            ObjectId = almetiaObjectId!.Value,
                            UserPoints = j.UserPoints,
                            SketchTransform = j.SketchTransform,
                            Plane = j.Plane,
                            Styles = j.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            Geometry = j.Geometry,
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            Order = j.Order,
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    case JsonSketchRectangle j:
                        coreObj = new SketchRectangle
                        {
                            ObjectId = almetiaObjectId!.Value,
                            UserPoints = j.UserPoints,
                            SketchTransform = j.SketchTransform,
                            Plane = j.Plane,
                            Length = j.Length,
                            Width = j.Width,
                            Styles = j.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            Geometry = j.Geometry,
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            Order = j.Order,
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // Transforms never receive an id. The SourceProperties set here are replaced
                    // by the common block after the switch, which derives them again from the
                    // JSON.
                    case JsonTransform j:
                        coreObj = new CoreTransform
                        {
                            TransformMatrix = j.TransformMatrix,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray() ?? j.TransformMatrix?.SelectMany(v => v)?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                            SourceProperties = j.SourceProperties != null ? SourcePropertiesConverter.Convert(j.SourceProperties) : null
                        };
                        break;
                    default:
                        throw new AlmetiaObjectJsonConverterException($"Cannot convert from {jsonObject.GetType()} to IAlmetiaObject.");
                }
            }
            else if (externalId != null && externalIdType != null)
            {
                // Reached when the JSON has no Almetia id and none was mapped; both an external id
                // and a type are required.
                switch (jsonObject)
                {
                    case JsonAlmetiaDeletedObject j:
                        coreObj = new CoreExternalDeletedObject
                        {
                            ExternalId = externalId,
                            ExternalIdType = externalIdType.Value,
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    case JsonReference j:
                        coreObj = new CoreExternalReference
                        {
                            ExternalId = externalId,
                            ExternalIdType = externalIdType.Value,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // Images and comments have no external form, so they throw instead of
                    // producing an object.
                    case JsonStaticAsset _:
                    case JsonGeneratedStaticAsset _:
                        throw new NotImplementedException("Only native Almetia Images are supported.");
                    case JsonComment _:
                        throw new NotImplementedException("Only native Almetia comments are supported.");
                    // External points copy coordinates and unit; the ExternalIdType here is known
                    // to be non-null.
                    case JsonAlmetiaPoint p:
                        coreObj = new CoreExternalPoint
                        {
                            ExternalId = externalId,
                            ExternalIdType = externalIdType.Value,
                            Unit = (Unit)p.Unit,
                            X = p.X,
                            Y = p.Y,
                            Z = p.Z,
                            ParentObjectId = p.ParentObjectId ?? parentObjectId,
                            Properties = p.Properties,
                            TransformationMatrix = p.TransformationMatrix?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    case JsonAlmetiaLine l:
                        coreObj = new CoreExternalLine
                        {
                            ExternalId = externalId,
                            ExternalIdType = externalIdType.Value,
                            Start = (CorePoint)Convert(l.Start, null, null, null, null, null, externalIdMapService, null, changeSetId),
                            End = (CorePoint)Convert(l.End, null, null, null, null, null, externalIdMapService, null, changeSetId),
                            ParentObjectId = l.ParentObjectId ?? parentObjectId,
                            Properties = l.Properties,
                            TransformationMatrix = l.TransformationMatrix?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // A null Points array becomes empty here, while the native route keeps it
                    // null.
                    case JsonAlmetiaPolyLine polyLine:
                        coreObj = new CoreExternalPolyLine
                        {
                            ExternalId = externalId,
                            ExternalIdType = externalIdType.Value,
                            Unit = (Unit)polyLine.Unit,
                            Points = polyLine.Points?.Select(p => (CorePoint)Convert(p, null, null, null, null, null, externalIdMapService)).ToArray() ?? Array.Empty<CorePoint>(),
                            ParentObjectId = polyLine.ParentObjectId ?? parentObjectId,
                            Properties = polyLine.Properties,
                            TransformationMatrix = polyLine.TransformationMatrix?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    case JsonMesh j:
                        coreObj = new CoreExternalMesh
                        {
                            ExternalId = externalId,
                            ExternalIdType = externalIdType.Value,
                            Unit = (Unit)j.Unit,
                            Faces = j.Faces,
                            Vertices = j.Vertices,
                            Colors = j.Colors,
                            TextureCoords = j.TextureCoords,
                            BaseColor = j.BaseColor is null ? null : new CoreBaseColor
                            {
                                Color = j.BaseColor.Color,
                                ColorSpace = j.BaseColor.ColorSpace,
                                MapId = j.BaseColor.Map
                            },
                            Opacity = j.Opacity,
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // The nested Asset is converted with the map service, so it may come back
                    // native even though the instance is external.
                    case JsonAlmetiaAssetInstance j:
                        coreObj = new CoreExternalAssetInstance
                        {
                            ExternalId = externalId,
                            ExternalIdType = externalIdType.Value,
                            Asset = j.Asset == null ? null : Convert(j.Asset, null, null, null, null, null, externalIdMapService, null, changeSetId),
                            Name = j.Name,
                            Plane = j.Plane,
                            Transform = j.Transform != null ? Convert(j.Transform) as CoreTransform : null,
                            ParentObjectId = j.ParentObjectId ?? parentObjectId,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            Order = j.Order,
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    case JsonTransform j:
                        coreObj = new CoreTransform
                        {
                            TransformMatrix = j.TransformMatrix,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray() ?? j.TransformMatrix?.SelectMany(v => v)?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                            SourceProperties = j.SourceProperties != null ? SourcePropertiesConverter.Convert(j.SourceProperties) : null
                        };
                        break;
                    default:
                        // This route throws NotSupportedException, whereas the other two routes
                        // throw AlmetiaObjectJsonConverterException for unknown types.
                        throw new NotSupportedException($"No Json Converter for found for {jsonObject.GetType()}");
                }
            }
            else
            {
                // Without any id, only points and transforms are accepted. Neither gets a parent
                // on this route.
                switch (jsonObject)
                {
                    case JsonReference _:
                        throw new AlmetiaObjectJsonConverterException("Reference objects must have either an AlmetiaObjectId or external ID information.");
                    case JsonAlmetiaPoint j:
                        coreObj = new CorePoint
                        {
                            Unit = (Unit)j.Unit,
                            X = j.X,
                            Y = j.Y,
                            Z = j.Z,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    // No SourceProperties are set here, though the common block below may still
                    // set them from the JSON.
                    case JsonTransform j:
                        coreObj = new CoreTransform
                        {
                            TransformMatrix = j.TransformMatrix,
                            Properties = j.Properties,
                            TransformationMatrix = j.TransformationMatrix?.ToArray() ?? j.TransformMatrix?.SelectMany(v => v)?.ToArray(),
                            ExternalProperties = coreExternalProperties,
                        };
                        break;
                    default:
                        throw new AlmetiaObjectJsonConverterException($"Unable to derive AlmetiaObjectId from JSON object. Ensure that the object has either an AlmetiaObjectId or a valid external id and type.");
                }
            }

            if (coreObj != null)
            {
                // User arguments are applied without a JSON fallback, so a null createdBy or
                // modifiedBy clears the user. Timestamps instead fall back to the JSON values.
                coreObj.CreatedByUser = createdBy;
                coreObj.ModifiedByUser = modifiedBy;
                coreObj.CreatedTimestamp = createdTimestamp ?? jsonObject.CreatedTimestamp;
                coreObj.ModifiedTimestamp = modifiedTimestamp ?? jsonObject.ModifiedTimestamp;
                // Same precedence as the single-argument entry: JSON SourceProperties first, then
                // the flat external fields. Example: ExternalId "a" with no type on the id-less
                // route yields SourceProperties { SourceId = "a", SourceSystem = 0 }.
                if (jsonObject.SourceProperties != null)
                {
                    coreObj.SourceProperties = SourcePropertiesConverter.Convert(jsonObject.SourceProperties);
                }
                // ExternalIds are still exclusively sent via ExternalId and ExternalIdType properties.
                else if (externalId != null || externalIdType != null)
                {
                    coreObj.SourceProperties =
                        SourcePropertiesConverter.Convert(new JsonSourceProperties()
                        {
                            SourceId = externalId,
                            SourceSystem = (uint)(externalIdType ?? 0),
                            SourceTags = Array.Empty<uint>()
                        });
                }
                else
                {
                    // Cleared explicitly, so no initializer value survives when the JSON carries
                    // no source data.
                    coreObj.SourceProperties = null;
                }
            }

            // Runs for every route, including objects whose initializer set
            // PropertyBlobRepresentations, and replaces that value when the interfaces match.
            ConvertJsonRepresentations(jsonObject, coreObj);

            return coreObj;
        }

        /// <summary>
        /// Writes the flat ExternalId fields unconditionally, so nulls overwrite anything set on
        /// the new object. The SourceProperties block is written only when there is data for it.
        /// Example: core SourceProperties with no SourceId, no SourceSystem and an empty tag list,
        /// plus no external id, give a null block.
        /// </summary>
        private static T ApplySourceProperties<T>(T jsonObject, string externalId, uint? externalType, SourceProperties coreSourceProperties = null)
            where T : JsonAlmetiaObject
        {
            if (jsonObject != null)
            {
                jsonObject.ExternalId = externalId;
                jsonObject.ExternalIdType = externalType;

                // The conversion works as follows:
                // If the external id and type are set, continue mapping them as usual.
                // Otherwise, we check if the CoreSourceProperties were set.  If they were, we just take the object
                // and assume that the conversion has already been set.  This does not restrict using the ExternalId/Type becasue
                // in this service they are mutually exclusive.
                // If Neither are set, we don't touch them, and the null is a valid source property configureation.
                if (externalId is not null || externalType is not null
                    || (coreSourceProperties is not null
                    && (coreSourceProperties.SourceId is not null || coreSourceProperties.SourceSystem is not null || coreSourceProperties.SourceTags?.Any() == true)))
                {
                    jsonObject.SourceProperties = CreateSourceProperties(externalId, externalType, coreSourceProperties);
                }
                else
                {
                    // Clearing here means a new JSON object never keeps a default SourceProperties
                    // value.
                    jsonObject.SourceProperties = null;
                }
            }
            return jsonObject;
        }

        /// <summary>
        /// Core SourceProperties fields win, and the external values only fill gaps. Example: core
        /// { SourceId = null, SourceSystem = null, tags [7] } with externalId "e" and type 4 gives
        /// SourceId "e", SourceSystem 4 and tags [7]. A missing type becomes the enum value 0.
        /// </summary>
        private static JsonSourceProperties CreateSourceProperties(string externalId, uint? externalType, SourceProperties coreSourceProperties = null)
        {
            // w/external properties as the fallback.
            if (coreSourceProperties != null)
            {
                return SourcePropertiesConverter.Convert(new SourceProperties()
                {
                    SourceId = coreSourceProperties.SourceId ?? externalId,
                    SourceSystem = coreSourceProperties.SourceSystem ?? (ExternalIdType)(externalType ?? 0),
                    SourceTags = coreSourceProperties.SourceTags
                });
            }

            // Without core source properties, the tags default to an empty array.
            if (externalId is not null || externalType is not null)
            {
                return SourcePropertiesConverter.Convert(new SourceProperties()
                {
                    SourceSystem = (ExternalIdType)(externalType ?? 0),
                    SourceId = externalId,
                    SourceTags = Array.Empty<SourceTagsType>()
                });
            }

            // Returns null when no input carries source data.
            return null;
        }

        /// <summary>
        /// Builds only the type-specific fields. Properties, ExternalProperties, SourceProperties,
        /// matrices and timestamps are set afterwards for every type by
        /// ConvertJsonAlmetiaObjectProperties. Nested objects go back through the single-argument
        /// Convert, so each resolves its own source properties and gets a fresh id if it has none.
        /// </summary>
        private static IAlmetiaObject ConvertJsonObjectToCore(JsonAlmetiaObject jsonObj, Guid almetiaObjectId, SourceProperties coreSourceProperties)
        {
            // Child lists stay null when the JSON has none, unlike in the full overload. A point
            // without its own id becomes a plain point when the source properties have neither id
            // nor system, and an external point otherwise; the fresh id is never used for points
            // or lines.
            IAlmetiaObject result = jsonObj switch
            {
                JsonStaticAsset j => new CoreStaticAsset
                {
                    ObjectId = almetiaObjectId,
                    AlmetiaObjects = j.AlmetiaObjects?.Select(o => Convert(o)).ToList(),
                    Base64Data = j.Base64Data,
                    MimeType = j.ImageType == null ? null : MimeExtensions.ToMimeString(j.ImageType),
                    Name = j.Name,
                    PropertyBlobRepresentations = j.Representations?.Select(r => new Representation
                    {
                        RepresentationId = r.RepresentationId,
                        MimeType = r.MimeType,
                        Tags = r.Tags,
                    }).ToArray(),
                },
                JsonGeneratedStaticAsset j => new CoreGeneratedStaticAsset
                {
                    ObjectId = almetiaObjectId,
                    AlmetiaObjects = j.AlmetiaObjects?.Select(o => Convert(o)).ToList(),
                    Name = j.Name,
                    PropertyBlobRepresentations = j.Representations?.Select(r => new Representation
                    {
                        RepresentationId = r.RepresentationId,
                        MimeType = r.MimeType,
                        Tags = r.Tags,
                    }).ToArray(),
                    GeneratingService = j.GeneratingService,
                    GeneratingInputProperties = j.GeneratingInputProperties,
                    GeneratedOutputProperties = j.GeneratedOutputProperties,
                    ReferencedObjects = j.ReferencedObjects,
                    GeneratingChangesetId = j.GeneratingChangesetId,
                },
                JsonThreeDModelDynamicAsset j => new CoreThreeDModelDynamicAsset
                {
                    ObjectId = almetiaObjectId,
                    AlmetiaObjects = j.AlmetiaObjects?.Select(o => Convert(o)).ToList(),
                    Name = j.Name,
                },
                JsonAlmetiaAssetInstance j => new CoreAlmetiaAssetInstance
                {
                    ObjectId = almetiaObjectId,
                    Asset = j.Asset == null ? null : Convert(j.Asset),
                    Transform = j.Transform != null ? Convert(j.Transform) as CoreTransform : null,
                    Plane = j.Plane,
                    Name = j.Name,
                    ParentObjectId = j.ParentObjectId,
                    Order = j.Order,
                },
                JsonSketch j => new CoreSketch
                {
                    ObjectId = almetiaObjectId,
                    Name = j.Name,
                    AlmetiaObjects = j.AlmetiaObjects?.Select(o => Convert(o)).ToList(),
                },
                JsonBoard j => new Board
                {
                    ObjectId = almetiaObjectId,
                    Name = j.Name,
                    AlmetiaObjects = j.AlmetiaObjects?.Select(o => Convert(o)).ToList(),
                },
                JsonFrame j => new Frame
                {
                    ObjectId = almetiaObjectId,
                    Name = j.Name,
                    AlmetiaObjects = j.AlmetiaObjects?.Select(o => Convert(o)).ToList(),
                    Width = j.Width,
                    Height = j.Height,
                    Plane = j.Plane,
                    ParentObjectId = j.ParentObjectId,
                },
                JsonAlmetiaView j => new CoreAlmetiaView
                {
                    ObjectId = almetiaObjectId,
                    Target = j.Target != null ? Convert(j.Target) : null,
                    ParentObjectId = j.ParentObjectId,
                    Snapshot = j.Snapshot,
                },
                JsonEcsObject j => new CoreEcsObject
                {
                    ObjectId = almetiaObjectId,
                    Contents = j.Contents,
                    ParentObjectId = j.ParentObjectId
                },
                JsonTextObject j => new CoreTextObject
                {
                    ObjectId = almetiaObjectId,
                    Content = j.Content,
                    Width = j.Width,
                    Plane = j.Plane,
                    Order = j.Order,
                    Styles = j.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                    ParentObjectId = j.ParentObjectId
                },
                JsonAlmetiaLine j => jsonObj.AlmetiaObjectId == null ?
                    (CoreLine)new CoreExternalLine
                    {
                        // The external id comes from the flat ExternalId field, while the type
                        // comes from the resolved source properties. Example: SourceProperties {
                        // SourceId = "s", SourceSystem = 2 } with no ExternalId give a line whose
                        // ExternalId is null and whose type is 2.
                        ExternalId = j.ExternalId, ExternalIdType = coreSourceProperties?.SourceSystem ?? default,
                        Start = (CorePoint) Convert(j.Start),
                        End = (CorePoint) Convert(j.End),
                        ParentObjectId = j.ParentObjectId
                    } :
                    new CoreAlmetiaLine
                    {
                        ObjectId = jsonObj.AlmetiaObjectId.Value,
                        Start = (CorePoint) Convert(j.Start),
                        End = (CorePoint) Convert(j.End),
                        ParentObjectId = j.ParentObjectId
                    },
                JsonAlmetiaPoint j => jsonObj.AlmetiaObjectId == null ? coreSourceProperties?.SourceId == null && coreSourceProperties?.SourceSystem == null ?
                    new CorePoint
                    {
                        X = j.X,
                        Y = j.Y,
                        Z = j.Z,
                        Unit = (Unit)j.Unit,
                    }
                    :
                    new CoreExternalPoint
                    {
                        ExternalId = coreSourceProperties.SourceId ?? string.Empty,
                        ExternalIdType = coreSourceProperties.SourceSystem ?? default,
                        X = j.X,
                        Y = j.Y,
                        Z = j.Z,
                        Unit = (Unit)j.Unit,
                    }
                    :
                    new CoreAlmetiaPoint
                    {
                        ObjectId = j.AlmetiaObjectId.Value,
                        X = j.X,
                        Y = j.Y,
                        Z = j.Z,
                        Unit = (Unit)j.Unit,
                    },
                JsonSketchLine j => new SketchLine
                {
                    ObjectId = almetiaObjectId,
                    UserPoints = j.UserPoints,
                    SketchTransform = j.SketchTransform,
                    Plane = j.Plane,
                    Styles = j.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                    Geometry = j.Geometry,
                    ParentObjectId = j.ParentObjectId,
                    Order = j.Order,
                },
                JsonSketchFreehand j => new SketchFreehand
                {
                    ObjectId = almetiaObjectId,
                    UserPoints = j.UserPoints,
                    SketchTransform = j.SketchTransform,
                    Plane = j.Plane,
                    Styles = j.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                    Geometry = j.Geometry,
                    ParentObjectId = j.ParentObjectId,
                    Order = j.Order,
                },
                JsonSketchRectangle j => new SketchRectangle
                {
                    ObjectId = almetiaObjectId,
                    UserPoints = j.UserPoints,
                    SketchTransform = j.SketchTransform,
                    Plane = j.Plane,
                    Length = j.Length,
                    Width = j.Width,
                    Styles = j.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                    Geometry = j.Geometry,
                    ParentObjectId = j.ParentObjectId,
                    Order = j.Order,
                },
                JsonAlmetiaPolyLine j => new CoreAlmetiaPolyLine
                {
                    ObjectId = almetiaObjectId,
                    Points = j.Points?.Select(p => (CorePoint)Convert(p)).ToArray(),
                    Unit = (Unit)j.Unit,
                    ParentObjectId = j.ParentObjectId
                },
                JsonMesh j => new CoreAlmetiaMesh
                {
                    ObjectId = almetiaObjectId,
                    Vertices = j.Vertices,
                    Faces = j.Faces,
                    Colors = j.Colors,
                    TextureCoords = j.TextureCoords,
                    Unit = (Unit)j.Unit,
                    BaseColor = j.BaseColor is null ? null : new CoreBaseColor
                    {
                        Color = j.BaseColor.Color,
                        ColorSpace = j.BaseColor.ColorSpace,
                        MapId = j.BaseColor.Map
                    },
                    Opacity = j.Opacity,
                    ParentObjectId = j.ParentObjectId
                },
                JsonComment j => new AlmetiaComment
                {
                    ObjectId = almetiaObjectId,
                    Content = j.Content,
                    Target = j.Target != null ? Convert(j.Target) : null,
                    TargetTransformationMatrix = j.TargetTransformationMatrix?.ToArray(),
                    ParentObjectId = j.ParentObjectId
                },
                JsonAlmetiaDeletedObject j => new CoreAlmetiaDeletedObject
                {
                    ObjectId = almetiaObjectId,
                    ParentObjectId = j.ParentObjectId,
                    DeletedAlmetiaObjectType = j.DeletedAlmetiaObjectType,
                },
                JsonReference _ => new CoreAlmetiaReference
                {
                    ObjectId = almetiaObjectId
                },
                JsonTransform j => new CoreTransform
                {
                    TransformMatrix = j.TransformMatrix,
                },
                _ => throw new AlmetiaObjectJsonConverterException($"Cannot convert from {jsonObj.GetType()} to IAlmetiaObject.")
            };

            // Must run after construction because it sets the shared fields on every result type.
            // Representations follow so that the blob list reflects the JSON's Representations.
            ConvertJsonAlmetiaObjectProperties(jsonObj, result, coreSourceProperties);
            ConvertJsonRepresentations(jsonObj, result);

            return result;
        }

        /// <summary>
        /// Works on a copy, so the JSON dictionary is left unchanged, and returns null instead of
        /// an empty dictionary. Example: null properties, a null camera and the name "A" give {
        /// almetia/view/name: "A" }, while the same inputs with an empty name give null.
        /// </summary>
        private static Dictionary<string, string> MergeViewProperties(Dictionary<string, string> existingProperties, JsonCamera camera, string viewName)
        {
            var props = existingProperties != null ?
                        new Dictionary<string, string>(existingProperties) :
                        new Dictionary<string, string>();

            // An empty or null name leaves any existing almetia/view/name entry in place.
            if (!string.IsNullOrEmpty(viewName)) props[ViewName] = viewName;

            // Every numeric camera value is written whenever a camera exists, which the
            // core-to-JSON branch needs in order to parse them all back.
            if (camera != null)
            {
                props[CameraLeft] = camera.Left.ToString();
                props[CameraRight] = camera.Right.ToString();
                props[CameraTop] = camera.Top.ToString();
                props[CameraBottom] = camera.Bottom.ToString();
                props[CameraNear] = camera.Near.ToString();
                props[CameraFar] = camera.Far.ToString();
                props[CameraFov] = camera.Fov.ToString();
                props[CameraAspect] = camera.Aspect.ToString();
                props[CameraZoom] = camera.Zoom.ToString();
                // An empty projection type leaves any earlier entry from the copied properties in
                // place.
                if (!string.IsNullOrEmpty(camera.ProjectionType)) props[CameraProjectionType] = camera.ProjectionType;
            }

            // A view with no properties, name or camera therefore ends up with null Properties
            // rather than an empty dictionary.
            return props.Count <= 0 ? null : props;
        }

        /// <summary>
        /// Unlike the core-to-JSON side, this assigns rather than appends: the thumbnail is set
        /// even when it is null, and PropertyBlobRepresentations becomes null when the JSON has no
        /// Representations. Mapped representations are not restored here.
        /// </summary>
        private static void ConvertJsonRepresentations(JsonAlmetiaObject jsonObject, IAlmetiaObject result)
        {
            if (jsonObject is JsonDisplayable jsDisplayable
                && result is IDisplayable displayableObj)
            {
                // A JSON object without a thumbnail clears any thumbnail the core object was built
                // with.
                displayableObj.Thumbnail = jsDisplayable.Thumbnail == null ? null : RepresentationConverter.Convert(jsDisplayable.Thumbnail);
            }

            if (jsonObject is JsonRepresentable jsRepresentable)
                if (result is IPropertyBlobRepresentable coreRep)
                    coreRep.PropertyBlobRepresentations = jsRepresentable.Representations?.Select(RepresentationConverter.Convert).ToArray();
        }

        /// <summary>
        /// Used only by the single-argument path. Timestamps come straight from the JSON with no
        /// override, and users are not set.
        /// </summary>
        private static void ConvertJsonAlmetiaObjectProperties(JsonAlmetiaObject jsonObject, IAlmetiaObject result,
            SourceProperties coreSourceProperties)
        {
            result.Properties = jsonObject.Properties;
            // On this path there is no fallback argument, so absent JSON ExternalProperties leave
            // the result's ExternalProperties null.
            result.ExternalProperties = jsonObject.ExternalProperties != null ? ExternalPropertiesConverter.Convert(jsonObject.ExternalProperties) : null;
            // Takes the caller's resolved source properties rather than reading the JSON again.
            result.SourceProperties = coreSourceProperties;
            result.TransformationMatrix = jsonObject.TransformationMatrix?.ToArray();
            result.CreatedTimestamp = jsonObject.CreatedTimestamp;
            result.ModifiedTimestamp = jsonObject.ModifiedTimestamp;

            // Same flattening rule as elsewhere, applied only when the JSON carried no flat
            // matrix.
            if (jsonObject is JsonTransform jsTransform && result!.TransformationMatrix == null)
            {
                result.TransformationMatrix = jsTransform.TransformMatrix?.SelectMany(v => v).ToArray();
            }

            if (jsonObject is JsonAlmetiaView view)
            {
                // Replaces the plain Properties set above, so the camera and name are folded back
                // into the almetia/… keys.
                result.Properties = MergeViewProperties(view.Properties, view.Camera, view.Name);

                // A view without a matrix takes the camera's, which matches the full overload.
                if (result.TransformationMatrix == null)
                {
                    result.TransformationMatrix = view.Camera?.TransformationMatrix?.ToArray();
                }
            }
        }
    }
}
