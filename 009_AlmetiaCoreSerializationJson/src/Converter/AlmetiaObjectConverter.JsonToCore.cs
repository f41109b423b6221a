/*
 * Turns a deserialized JSON object graph into core model objects, using one recursive Convert
 * method. The method first settles an identity: the object's own AlmetiaObjectId, or else an id
 * found in the external id map by source id and type. With an id it builds a native core object
 * for each JSON type. With only a full source key it builds an external object. With neither, it
 * accepts only bare points and transforms. Nested objects go back through Convert with just the
 * change set id and the id map. Caller-supplied users, timestamps, container id and state
 * therefore reach only the top-level object. Audit fields, source properties and three follow-up
 * conversions are applied last.
 */
using System;
using Almetia.Core.Serialization.Json.Model;
using System.Linq;
using System.Collections.Generic;
using Almetia.Core.Model.External;
using Almetia.Core.Serialization.Json.Model.Math;
using Almetia.UserManagement.Common.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    using Assets = Almetia.Core.Serialization.Json.Model.Assets;
    using Geometry = Almetia.Core.Serialization.Json.Model.Geometry;
    using JsonModel = Almetia.Core.Serialization.Json.Model;
    using Model = Almetia.Core.Model;

    public static partial class AlmetiaObjectConverter
    {
        /// <summary>
        /// Converts from serialized objects to <see cref="Model.IAlmetiaObject"/>s.
        /// </summary>
        /// <param name="jsonObject">The JSON object to convert.</param>
        /// <param name="modifiedTimestamp">The modified timestamp.</param>
        /// <param name="createdTimestamp">The created timestamp.</param>
        /// <param name="createdBy">The created by user.</param>
        /// <param name="modifiedBy">The modified by user.</param>
        /// <param name="containerId">The Container id of the container that is being generated.</param>
        /// <param name="objectState">The current state of the object.</param>
        /// <param name="externalIdMap">Id mapping dictionary of external ids to Almetia ids.</param>
        /// <param name="externalProperties">The external properties of the object.</param>
        /// <param name="changeSetId">The change set identifier.</param>
        /// <returns>The converted <see cref="Model.IAlmetiaObject"/>.</returns>
        /// <exception cref="AlmetiaObjectJsonConverterException">
        /// Object has insufficient types to generate an AlmetiaObject instance.
        /// </exception>
        /// <exception cref="NotImplementedException">External images and comments are not supported.</exception>
        /// <exception cref="NotSupportedException">Types are not Almetia or External Almetia Core types.</exception>
        public static Model.IAlmetiaObject? Convert(
            IAlmetiaObject? jsonObject,
            DateTime? modifiedTimestamp = null,
            DateTime? createdTimestamp = null,
            User? createdBy = null,
            User? modifiedBy = null,
            Guid? containerId = null,
            Model.ObjectState? objectState = null,
            Dictionary<Model.ExternalId, Guid>? externalIdMap = null,
            ExternalProperties? externalProperties = null,
            Guid? changeSetId = null)
        {
            // Null in gives null out. Recursive calls rely on this, so an absent child (a missing
            // line end, comment target or asset) becomes a null field instead of an error.
            if (jsonObject == null)
            {
                return null;
            }

            // Starts from the object's own id. The map lookup below may fill it in, and whether it
            // ends up non-null is what selects the native branch.
            var almetiaObjectId = jsonObject.AlmetiaObjectId;

            // Source properties take precedence over the ExternalId/ExternalIdType pair. The id
            // still falls back to ExternalId when SourceProperties exists but carries no SourceId.
            var sourceId = jsonObject.SourceProperties?.SourceId ?? jsonObject.ExternalId;
            // When SourceProperties is present, the type comes from SourceSystem and is therefore
            // never null. Otherwise it comes from ExternalIdType, or is null when that is absent.
            // Both are converted into the core enum by numeric cast, with no range check.
            var sourceType = jsonObject.SourceProperties == null
                ? jsonObject.ExternalIdType.HasValue
                    ? (Almetia.Core.Model.ExternalIdType)jsonObject.ExternalIdType.Value
                    : (Almetia.Core.Model.ExternalIdType?)null
                : (Almetia.Core.Model.ExternalIdType)jsonObject.SourceProperties.SourceSystem;

            // An explicit AlmetiaObjectId always takes precedence; the map is consulted only when
            // no native id is given and both halves of the external key are known, so an object
            // with an id in the map is converted as a native object rather than an external one.
            if (almetiaObjectId == null && sourceId != null && sourceType != null && externalIdMap != null &&
                externalIdMap.TryGetValue(new Model.ExternalId(sourceId, sourceType.Value), out var id))
            {
                // Example: a JSON object with no AlmetiaObjectId, ExternalId "E1" and an
                // ExternalIdType, whose key ("E1", that type) maps to some Guid G. The id becomes
                // G, so the object is converted in the native branch with ObjectId G instead of as
                // an external object.
                almetiaObjectId = id;
            }

            // The externalProperties parameter is only a default. JSON that carries its own
            // ExternalProperties replaces it entirely, with no merging. The chosen value is set on
            // whichever object the switch builds, but it is never passed to nested Convert calls.
            var extPropDict = externalProperties;
            if (jsonObject.ExternalProperties != null)
            {
                extPropDict = ExternalPropertiesConverter.Convert(jsonObject.ExternalProperties);
            }

            // Every case below either assigns a new object or throws, so the variable is
            // definitely assigned once the branches finish.
            Model.IAlmetiaObject? returnObj;

            // Conversion is different depending on if the AlmetiaObjectId exists.
            // If it exists, it implies an Almetia Native Format.
            // If it does not, then it is an external reference format.
            if (almetiaObjectId != null)
            {
                // Native branch: cases are tested from top to bottom, and the compiler rejects a
                // case that an earlier, more general type would already match. A derived JSON type
                // must therefore stay above any type it derives from.
                switch (jsonObject)
                {
                    // A deleted object keeps only its id, parent, deleted type and external
                    // properties. When the JSON has no parent, the parent falls back to the
                    // containerId parameter.
                    case DeletedObject d:
                        returnObj = new Model.AlmetiaDeletedObject
                        {
                            ObjectId = almetiaObjectId.Value,
                            ParentObjectId = d.ParentObjectId ?? containerId,
                            DeletedAlmetiaObjectType = d.DeletedAlmetiaObjectType,
                            ExternalProperties = extPropDict
                        };
                        break;
                    // A reference gets no container id. Its transformation matrix becomes a new
                    // array through ToArray, and a missing matrix stays null.
                    case Reference r:
                        returnObj = new Model.AlmetiaReference
                        {
                            ObjectId = almetiaObjectId.Value,
                            Properties = r.Properties,
                            TransformationMatrix = r.TransformationMatrix?.ToArray(),
                            ExternalProperties = extPropDict
                        };
                        break;
                    // Child objects are converted recursively, and a missing child list becomes an
                    // empty list. A null entry in the list stays null, because Convert returns
                    // null for null. MimeType is null when there is no image type. Representations
                    // copy only id, MIME type and tags, and a missing list stays null rather than
                    // empty.
                    case Assets.Sheet i:
                        returnObj = new Model.Assets.Sheet
                        {
                            ObjectId = almetiaObjectId.Value,
                            ContainedAlmetiaObjects = (i.AlmetiaObjects?
                                .Select(o => Convert(o, changeSetId: changeSetId, externalIdMap: externalIdMap))
                                .ToList()) ?? new List<Model.IAlmetiaObject>(),
                            ContainedInstanceAssetIds = i.ContainedInstanceAssetIds,
                            MimeType = i.ImageType?.ToMimeString(),
                            Name = i.Name,
                            Height = i.Height,
                            Width = i.Width,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            PropertyBlobRepresentations = i.Representations?.Select(r =>
                                new Model.Representation
                                {
                                    RepresentationId = r.RepresentationId,
                                    MimeType = r.MimeType,
                                    Tags = r.Tags
                                }).ToArray(),
                            ExternalProperties = extPropDict
                        };
                        break;
                    // Same mapping as a sheet, plus Scale.
                    case Assets.ViewAsset i:
                        returnObj = new Model.Assets.ViewAsset
                        {
                            ObjectId = almetiaObjectId.Value,
                            ContainedAlmetiaObjects = (i.AlmetiaObjects?
                                .Select(o => Convert(o, changeSetId: changeSetId, externalIdMap: externalIdMap))
                                .ToList()) ?? new List<Model.IAlmetiaObject>(),
                            ContainedInstanceAssetIds = i.ContainedInstanceAssetIds,
                            MimeType = i.ImageType?.ToMimeString(),
                            Name = i.Name,
                            Height = i.Height,
                            Width = i.Width,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            PropertyBlobRepresentations = i.Representations?.Select(r =>
                                new Model.Representation
                                {
                                    RepresentationId = r.RepresentationId,
                                    MimeType = r.MimeType,
                                    Tags = r.Tags
                                }).ToArray(),
                            ExternalProperties = extPropDict,
                            Scale = i.Scale
                        };
                        break;
                    // Same mapping as a static asset, plus the six generation fields, which are
                    // copied as they are. This case sits above StaticAsset, which matters if the
                    // JSON type derives from it, because the first matching case wins.
                    case Assets.GeneratedStaticAsset i:
                        returnObj = new Model.Assets.GeneratedStaticAsset
                        {
                            ObjectId = almetiaObjectId.Value,
                            ContainedAlmetiaObjects = (i.AlmetiaObjects?
                                .Select(o => Convert(o, changeSetId: changeSetId, externalIdMap: externalIdMap))
                                .ToList()) ?? new List<Model.IAlmetiaObject>(),
                            ContainedInstanceAssetIds = i.ContainedInstanceAssetIds,
                            MimeType = i.ImageType?.ToMimeString(),
                            Name = i.Name,
                            Height = i.Height,
                            Width = i.Width,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            PropertyBlobRepresentations = i.Representations?.Select(r =>
                                new Model.Representation
                                {
                                    RepresentationId = r.RepresentationId,
                                    MimeType = r.MimeType,
                                    Tags = r.Tags
                                }).ToArray(),
                            ExternalProperties = extPropDict,
                            GeneratingService = i.GeneratingService,
                            GeneratingInputObjects = i.GeneratingInputObjects,
                            GeneratingInputProperties = i.GeneratingInputProperties,
                            GeneratedOutputProperties = i.GeneratedOutputProperties,
                            SourceReferenceObject = i.SourceReferenceObject,
                            GeneratingChangesetId = i.GeneratingChangesetId,
                        };
                        break;
                    // Same mapping as a sheet: children, instance asset ids, image data, size,
                    // matrix and representations.
                    case Assets.StaticAsset i:
                        returnObj = new Model.Assets.StaticAsset
                        {
                            ObjectId = almetiaObjectId.Value,
                            ContainedAlmetiaObjects = (i.AlmetiaObjects?
                                .Select(o => Convert(o, changeSetId: changeSetId, externalIdMap: externalIdMap))
                                .ToList()) ?? new List<Model.IAlmetiaObject>(),
                            ContainedInstanceAssetIds = i.ContainedInstanceAssetIds,
                            MimeType = i.ImageType?.ToMimeString(),
                            Name = i.Name,
                            Height = i.Height,
                            Width = i.Width,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            PropertyBlobRepresentations = i.Representations?.Select(r =>
                                new Model.Representation
                                {
                                    RepresentationId = r.RepresentationId,
                                    MimeType = r.MimeType,
                                    Tags = r.Tags
                                }).ToArray(),
                            ExternalProperties = extPropDict
                        };
                        break;
                    // A sheet set carries children and instance asset ids but no image type, size
                    // or representations.
                    case Assets.SheetSet i:
                        returnObj = new Model.Assets.SheetSet
                        {
                            ObjectId = almetiaObjectId.Value,
                            ContainedAlmetiaObjects = (i.AlmetiaObjects?
                                .Select(o => Convert(o, changeSetId: changeSetId, externalIdMap: externalIdMap))
                                .ToList()) ?? new List<Model.IAlmetiaObject>(),
                            ContainedInstanceAssetIds = i.ContainedInstanceAssetIds,
                            Name = i.Name,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ExternalProperties = extPropDict
                        };
                        break;
                    // Same shape as a sheet set: children, instance asset ids, name, properties
                    // and matrix, with no image fields.
                    case Assets.ThreeDModelDynamicAsset i:
                        returnObj = new Model.Assets.ThreeDModelDynamicAsset
                        {
                            ObjectId = almetiaObjectId.Value,
                            ContainedAlmetiaObjects = (i.AlmetiaObjects?
                                .Select(o => Convert(o, changeSetId: changeSetId, externalIdMap: externalIdMap))
                                .ToList()) ?? new List<Model.IAlmetiaObject>(),
                            ContainedInstanceAssetIds = i.ContainedInstanceAssetIds,
                            Name = i.Name,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ExternalProperties = extPropDict
                        };
                        break;
                    // Dimensionality is cast to the nullable core enum, so a missing value stays
                    // null. Boards, like assets, get no ContainerId, and only the home view id is
                    // copied as a reference.
                    case Board i:
                        returnObj = new Model.Board
                        {
                            Dimensionality = (Model.BoardDimensionality?)i.Dimensionality,
                            ObjectId = almetiaObjectId.Value,
                            Name = i.Name,
                            ContainedAlmetiaObjects = (i.AlmetiaObjects?
                                .Select(o => Convert(o, changeSetId: changeSetId, externalIdMap: externalIdMap))
                                .ToList()) ?? new List<Model.IAlmetiaObject>(),
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ExternalProperties = extPropDict,
                            HomeViewId = i.HomeViewId
                        };
                        break;
                    // Start and End are each converted on their own and then cast with "as", so an
                    // endpoint that does not come back as a core Point is stored as null rather
                    // than raising an error.
                    case Geometry.Line i:
                        // This branch can be reached with no AlmetiaObjectId on the JSON line
                        // when the id came from the external id map; in that case an external line
                        // is built even though a mapped id exists, with an empty source id or a
                        // zero source type substituted when either is missing.
                        returnObj = i.AlmetiaObjectId == null
                            ? new Model.Geometry.ExternalLine(sourceId ?? string.Empty, sourceType ?? 0)
                            {
                                Start = Convert(i.Start, changeSetId: changeSetId, externalIdMap: externalIdMap) as
                                    Model.Geometry.Point,
                                End = Convert(i.End, changeSetId: changeSetId, externalIdMap: externalIdMap) as
                                    Model.Geometry.Point,
                                Properties = i.Properties,
                                TransformationMatrix = i.TransformationMatrix?.ToArray(),
                                ContainerId = i.ParentObjectId ?? containerId,
                                ExternalProperties = extPropDict,
                            }
                            : new Model.Geometry.AlmetiaLine()
                            {
                                ObjectId = i.AlmetiaObjectId.Value,
                                Start = Convert(i.Start, changeSetId: changeSetId, externalIdMap: externalIdMap) as
                                    Model.Geometry.Point,
                                End = Convert(i.End, changeSetId: changeSetId, externalIdMap: externalIdMap) as
                                    Model.Geometry.Point,
                                Properties = i.Properties,
                                TransformationMatrix = i.TransformationMatrix?.ToArray(),
                                ContainerId = i.ParentObjectId ?? containerId,
                                ExternalProperties = extPropDict,
                            };
                        break;
                    // Each point is converted with only the id map, so no change set id is passed,
                    // and is then cast directly to Point. A result of another core type throws
                    // InvalidCastException, while a null entry stays null. A missing point list
                    // stays null here, whereas the external branch substitutes an empty array.
                    case Geometry.PolyLine i:
                        returnObj = new Model.Geometry.AlmetiaPolyLine
                        {
                            ObjectId = almetiaObjectId.Value,
                            Points = i.Points?.Select(p =>
                                    (Model.Geometry.Point)Convert(p, externalIdMap: externalIdMap) !)
                                .ToArray(),
                            Unit = (Model.Geometry.Unit)i.Unit,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ContainerId = i.ParentObjectId ?? containerId,
                            ExternalProperties = extPropDict,
                        };
                        break;
                    // Vertex, face, color and texture data are assigned as they are. BaseColor is
                    // rebuilt field by field, with the JSON Map becoming MapId, and a missing
                    // BaseColor gives null. Representations are mapped the same way as for assets.
                    case Geometry.Mesh i:
                        returnObj = new Model.Geometry.AlmetiaMesh
                        {
                            ObjectId = almetiaObjectId.Value,
                            Vertices = i.Vertices,
                            Faces = i.Faces,
                            Colors = i.Colors,
                            TextureCoords = i.TextureCoords,
                            Unit = (Model.Geometry.Unit)i.Unit,
                            BaseColor = i.BaseColor == null
                                ? null
                                : new Model.Geometry.BaseColor()
                                {
                                    Color = i.BaseColor.Color,
                                    ColorSpace = i.BaseColor.ColorSpace,
                                    MapId = i.BaseColor.Map,
                                },
                            Opacity = i.Opacity,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            PropertyBlobRepresentations = i.Representations?.Select(r =>
                                new Model.Representation
                                {
                                    RepresentationId = r.RepresentationId,
                                    MimeType = r.MimeType,
                                    Tags = r.Tags
                                }).ToArray(),
                            ContainerId = i.ParentObjectId ?? containerId,
                            ExternalProperties = extPropDict,
                        };
                        break;
                    // The target goes through Convert, so it can be any supported JSON type and
                    // comes back as its matching core type, or null. Status is mapped by
                    // CommentStatusConverter.ToCore, and mentions are turned into an array.
                    case Comment i:
                        returnObj = new Model.AlmetiaComment
                        {
                            ObjectId = almetiaObjectId.Value,
                            Content = i.Content,
                            Target = Convert(i.Target, changeSetId: changeSetId, externalIdMap: externalIdMap),
                            TargetTransformationMatrix = i.TargetTransformationMatrix?.ToArray(),
                            ContentEditedBy = i.ContentEditedBy,
                            ContentEditedTimestamp = i.ContentEditedTimestamp,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ContainerId = i.ParentObjectId ?? containerId,
                            ExternalProperties = extPropDict,
                            Mentions = i.Mentions?.ToArray(),
                            Status = CommentStatusConverter.ToCore(i.Status)
                        };
                        break;
                    // Unlike boards and assets, a frame stores its converted children in
                    // AlmetiaObjects, not ContainedAlmetiaObjects. A missing list still becomes an
                    // empty list.
                    case Frame i:
                        returnObj = new Model.Frame
                        {
                            ObjectId = almetiaObjectId.Value,
                            Name = i.Name,
                            AlmetiaObjects = (i.AlmetiaObjects?.Select(o =>
                                    Convert(o, changeSetId: changeSetId, externalIdMap: externalIdMap))
                                .ToList()) ?? new List<Model.IAlmetiaObject>(),
                            Width = i.Width,
                            Height = i.Height,
                            Plane = i.Plane,
                            ContainerId = i.ParentObjectId ?? containerId,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ExternalProperties = extPropDict,
                        };
                        break;
                    // The asset is converted recursively. The transform is converted with no id
                    // map or change set id and is kept only if a core Transform comes back.
                    // Example: a JSON transform with no ids and no source key reaches the bare
                    // branch and still yields a Transform.
                    case Assets.AssetInstance i:
                        returnObj = new Model.Assets.AlmetiaAssetInstance()
                        {
                            ObjectId = almetiaObjectId.Value,
                            Asset = i.Asset == null
                                ? null
                                : Convert(i.Asset, changeSetId: changeSetId, externalIdMap: externalIdMap),
                            Transform = Convert(i.Transform) as Model.Math.Transform ?? null,
                            Plane = i.Plane,
                            Name = i.Name,
                            ContainerId = i.ParentObjectId ?? containerId,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            Order = i.Order,
                            Width = i.Width,
                            Height = i.Height,
                            Styles = i.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                            ExternalProperties = extPropDict
                        };
                        break;
                    // The view's name is not set on a field of its own. It is passed to
                    // MergeViewProperties together with the JSON properties, and the result
                    // becomes Properties. Gallery order and snapshot are copied directly.
                    case View i:
                        returnObj = new Model.AlmetiaView
                        {
                            ObjectId = almetiaObjectId.Value,
                            GalleryOrder = i.GalleryOrder,
                            ContainerId = i.ParentObjectId ?? containerId,
                            Properties = MergeViewProperties(i.Properties, i.Name),
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            Snapshot = i.Snapshot,
                            ExternalProperties = extPropDict,
                        };
                        break;
                    // Annotation symbols carry only the common fields: id, container, properties,
                    // matrix and external properties.
                    case ViewAnnotationSymbol i:
                        returnObj = new Model.ViewAnnotationSymbol
                        {
                            ObjectId = almetiaObjectId.Value,
                            ContainerId = i.ParentObjectId ?? containerId,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ExternalProperties = extPropDict,
                        };
                        break;
                    // A viewport adds its name, scale and bounds to the common fields.
                    case Viewport i:
                        returnObj = new Model.Viewport
                        {
                            ObjectId = almetiaObjectId.Value,
                            ContainerId = i.ParentObjectId ?? containerId,
                            Name = i.Name,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ExternalProperties = extPropDict,
                            Scale = i.Scale,
                            Bounds = i.Bounds
                        };
                        break;
                    // The ECS contents are assigned unchanged. Only the common fields are added
                    // around them.
                    case EcsObject i:
                        returnObj = new Model.EcsObject
                        {
                            ObjectId = almetiaObjectId.Value,
                            Contents = i.Contents,
                            ContainerId = i.ParentObjectId ?? containerId,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ExternalProperties = extPropDict
                        };
                        break;
                    // Each style goes through StyleComponentConverter.Convert, and a missing style
                    // list stays null rather than becoming empty.
                    case TextObject i:
                        returnObj = new Model.TextObject
                        {
                            ObjectId = almetiaObjectId.Value,
                            Content = i.Content,
                            Styles = i.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                            Width = i.Width,
                            Plane = i.Plane,
                            Order = i.Order,
                            ContainerId = i.ParentObjectId ?? containerId,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ExternalProperties = extPropDict,
                        };
                        break;
                    // A point whose id came only from the map also has a source id and type,
                    // because the lookup needs both. It is rebuilt as an ExternalPoint keyed by
                    // that source, so the mapped id is not stored on it. Only a point that carries
                    // its own id becomes an AlmetiaPoint.
                    case Geometry.Point i:
                        returnObj = i.AlmetiaObjectId == null
                            ? sourceId == null || sourceType == null
                                ? new Model.Geometry.Point
                                {
                                    X = i.X,
                                    Y = i.Y,
                                    Z = i.Z,
                                    Unit = (Model.Geometry.Unit)i.Unit,
                                    ContainerId = i.ParentObjectId ?? containerId,
                                    Properties = i.Properties,
                                    TransformationMatrix = i.TransformationMatrix?.ToArray(),
                                    ExternalProperties = extPropDict,
                                }
                                : new Model.Geometry.ExternalPoint(sourceId ?? string.Empty, sourceType.Value)
                                {
                                    X = i.X,
                                    Y = i.Y,
                                    Z = i.Z,
                                    Unit = (Model.Geometry.Unit)i.Unit,
                                    ContainerId = i.ParentObjectId ?? containerId,
                                    Properties = i.Properties,
                                    TransformationMatrix = i.TransformationMatrix?.ToArray(),
                                    ExternalProperties = extPropDict,
                                }

                            : new Model.Geometry.AlmetiaPoint
                            {
                                ObjectId = i.AlmetiaObjectId.Value,
                                X = i.X, Y = i.Y, Z = i.Z,
                                Unit = (Model.Geometry.Unit)i.Unit,
                                ContainerId = i.ParentObjectId ?? containerId,
                                Properties = i.Properties,
                                TransformationMatrix = i.TransformationMatrix?.ToArray(),
                                ExternalProperties = extPropDict,
                            };
                        break;
                    // User points, sketch transform and geometry are passed through unchanged. The
                    // freehand and polyline cases below use the same mapping, and the rectangle
                    // adds Length and Width.
                    case SketchLine i:
                        returnObj = new Model.SketchLine()
                        {
                            ObjectId = almetiaObjectId.Value,
                            UserPoints = i.UserPoints,
                            SketchTransform = i.SketchTransform,
                            Plane = i.Plane,
                            Geometry = i.Geometry,
                            Order = i.Order,
                            Styles = i.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ContainerId = i.ParentObjectId ?? containerId,
                            ExternalProperties = extPropDict,
                        };
                        break;
                    // Same fields as a sketch line, mapped into the freehand core type.
                    case SketchFreehand i:
                        returnObj = new Model.SketchFreehand()
                        {
                            ObjectId = almetiaObjectId.Value,
                            UserPoints = i.UserPoints,
                            SketchTransform = i.SketchTransform,
                            Plane = i.Plane,
                            Geometry = i.Geometry,
                            Order = i.Order,
                            Styles = i.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ContainerId = i.ParentObjectId ?? containerId,
                            ExternalProperties = extPropDict,
                        };
                        break;
                    // Same fields as a sketch line, plus Length and Width.
                    case SketchRectangle i:
                        returnObj = new Model.SketchRectangle()
                        {
                            ObjectId = almetiaObjectId.Value,
                            UserPoints = i.UserPoints,
                            SketchTransform = i.SketchTransform,
                            Plane = i.Plane,
                            Length = i.Length,
                            Width = i.Width,
                            Geometry = i.Geometry,
                            Order = i.Order,
                            Styles = i.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ContainerId = i.ParentObjectId ?? containerId,
                            ExternalProperties = extPropDict,
                        };
                        break;
                    // Same fields as a sketch line, mapped into the sketch polyline core type.
                    case SketchPolyline i:
                        returnObj = new Model.SketchPolyline()
                        {
                            ObjectId = almetiaObjectId.Value,
                            UserPoints = i.UserPoints,
                            SketchTransform = i.SketchTransform,
                            Plane = i.Plane,
                            Geometry = i.Geometry,
                            Order = i.Order,
                            Styles = i.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ContainerId = i.ParentObjectId ?? containerId,
                            ExternalProperties = extPropDict,
                        };
                        break;
                    // A transform is built without an ObjectId even in this branch. When no flat
                    // TransformationMatrix is given, the nested TransformMatrix is flattened row
                    // by row. For example, [[1,0],[0,1]] becomes [1,0,0,1], and when both are
                    // missing the result is null.
                    case JsonModel.Math.Transform i:
                        returnObj = new Model.Math.Transform()
                        {
                            TransformMatrix = i.TransformMatrix,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray() ??
                                                   i.TransformMatrix?.SelectMany(v => v).ToArray(),
                            ExternalProperties = extPropDict,
                            SourceProperties =
                                i.SourceProperties == null ? null : SourcePropertiesConverter.Convert(i.SourceProperties)
                        };
                        break;
                    // Any JSON type with no native case above ends here, even though it has an id.
                    default:
                        throw new AlmetiaObjectJsonConverterException(
                            $"Cannot convert from {jsonObject.GetType()} to IAlmetiaObject.");
                }
            }
            else if (sourceId != null && sourceType != null)
            {
                // External branch: reached only when there is no id, either own or mapped, and
                // both source id and type are known. Objects built here take that source key
                // through their constructor and get no ObjectId.
                switch (jsonObject)
                {
                    // Unlike the native case, no deleted object type is carried over. Only the
                    // parent (falling back to containerId) and external properties are set.
                    case DeletedObject d:
                        returnObj = new Model.ExternalDeletedObject(sourceId, sourceType.Value)
                        {
                            ParentObjectId = d.ParentObjectId ?? containerId,
                            ExternalProperties = extPropDict,
                        };
                        break;
                    case Reference r:
                        // The external reference keeps properties, matrix and external properties.
                        // As in the native case, it gets no container id.
                        returnObj = new Model.ExternalReference(sourceId, sourceType.Value)
                        {
                            Properties = r.Properties,
                            TransformationMatrix = r.TransformationMatrix?.ToArray(),
                            ExternalProperties = extPropDict,
                        };
                        break;
                    // Image-bearing assets and comments have no external form and raise
                    // NotImplementedException. Types with no case here at all, such as boards,
                    // frames, views, sketches or text, fall to the default case instead.
                    case Assets.Sheet:
                    case Assets.SheetSet:
                    case Assets.ViewAsset:
                    case Assets.StaticAsset:
                    case Assets.GeneratedStaticAsset:
                        throw new System.NotImplementedException("Only native Almetia Images are supported.");
                    case Comment:
                        throw new System.NotImplementedException("Only native Almetia comments are supported.");
                    case Geometry.Point i:
                        // Same fields as a native point, but keyed by the source id and type
                        // instead of an ObjectId.
                        returnObj = new Model.Geometry.ExternalPoint(sourceId, sourceType.Value)
                        {
                            Unit = (Model.Geometry.Unit)i.Unit, X = i.X, Y = i.Y, Z = i.Z,
                            ContainerId = i.ParentObjectId ?? containerId,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ExternalProperties = extPropDict,
                        };
                        break;
                    case Geometry.Line i:
                        // Each endpoint is resolved through its own ids. One endpoint can become
                        // native, external or bare regardless of how the line itself was
                        // classified, and anything that is not a core Point becomes null.
                        returnObj = new Model.Geometry.ExternalLine(sourceId, sourceType.Value)
                        {
                            Start = Convert(i.Start, changeSetId: changeSetId, externalIdMap: externalIdMap) as
                                Model.Geometry.Point,
                            End = Convert(i.End, changeSetId: changeSetId, externalIdMap: externalIdMap) as
                                Model.Geometry.Point,
                            ContainerId = i.ParentObjectId ?? containerId,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ExternalProperties = extPropDict,
                        };
                        break;
                    case Geometry.PolyLine i:
                        // Points are converted with only the id map and cast directly. A missing
                        // list becomes an empty array here, so external polylines never have null
                        // Points.
                        returnObj = new Model.Geometry.ExternalPolyLine(sourceId, sourceType.Value)
                        {
                            Unit = (Model.Geometry.Unit)i.Unit,
                            Points = i.Points?.Select(p =>
                                    (Model.Geometry.Point)Convert(p, externalIdMap: externalIdMap) !)
                                .ToArray() ?? Array.Empty<Model.Geometry.Point>(),
                            ContainerId = i.ParentObjectId ?? containerId,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ExternalProperties = extPropDict,
                        };
                        break;
                    case Geometry.Mesh i:
                        // Same geometry and color mapping as the native mesh, but representations
                        // are not mapped for external meshes.
                        returnObj = new Model.Geometry.ExternalMesh(sourceId, sourceType.Value)
                        {
                            Unit = (Model.Geometry.Unit)i.Unit,
                            Faces = i.Faces,
                            Vertices = i.Vertices,
                            Colors = i.Colors,
                            TextureCoords = i.TextureCoords,
                            BaseColor = i.BaseColor == null
                                ? null
                                : new Model.Geometry.BaseColor()
                                {
                                    Color = i.BaseColor.Color, ColorSpace = i.BaseColor.ColorSpace,
                                    MapId = i.BaseColor.Map,
                                },
                            Opacity = i.Opacity,
                            ContainerId = i.ParentObjectId ?? containerId,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            ExternalProperties = extPropDict,
                        };
                        break;
                    case Assets.AssetInstance i:
                        // Same mapping as the native asset instance, including the recursive asset
                        // and the transform that is converted without an id map.
                        returnObj = new Model.Assets.ExternalAssetInstance(sourceId, sourceType.Value)
                        {
                            Asset =
                                i.Asset == null
                                    ? null
                                    : Convert(i.Asset, changeSetId: changeSetId, externalIdMap: externalIdMap),
                            Name = i.Name, Plane = i.Plane,
                            Transform = Convert(i.Transform) as Model.Math.Transform ?? null,
                            ContainerId = i.ParentObjectId ?? containerId,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray(),
                            Order = i.Order,
                            Width = i.Width,
                            Height = i.Height,
                            Styles = i.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                            ExternalProperties = extPropDict
                        };
                        break;
                    case JsonModel.Math.Transform i:
                        // Identical to the native transform case, including the row-by-row
                        // flattening fallback and the conversion of the transform's own source
                        // properties.
                        returnObj = new Model.Math.Transform()
                        {
                            TransformMatrix = i.TransformMatrix,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray() ??
                                                   i.TransformMatrix?.SelectMany(v => v).ToArray(),
                            ExternalProperties = extPropDict,
                            SourceProperties =
                                i.SourceProperties == null ? null : SourcePropertiesConverter.Convert(i.SourceProperties)
                        };
                        break;
                    default:
                        // Any JSON type without an external case above reaches this throw, which
                        // names the type.
                        throw new NotSupportedException($"No Json Converter for found for {jsonObject.GetType()}");
                }
            }
            else
            {
                // Bare branch: there is no id, and the source key is incomplete. This also covers
                // objects where only one of the source id and the source type is known.
                switch (jsonObject)
                {
                    case Reference r:
                        // A reference cannot exist without some identity, so it is rejected
                        // outright rather than built bare.
                        throw new AlmetiaObjectJsonConverterException(
                            "Reference objects must have either an AlmetiaObjectId or external ID information.");
                    case Geometry.Point p:
                        // A bare point is set with only unit, coordinates, properties, matrix and
                        // external properties. Neither a container id nor the containerId
                        // parameter is applied.
                        returnObj = new Model.Geometry.Point()
                        {
                            Unit = (Model.Geometry.Unit)p.Unit, X = p.X, Y = p.Y, Z = p.Z, Properties = p.Properties,
                            TransformationMatrix = p.TransformationMatrix?.ToArray(),
                            ExternalProperties = extPropDict,
                        };
                        break;
                    case JsonModel.Math.Transform i:
                        // A bare transform uses the same matrix fallback as the other branches but
                        // converts no source properties inside the case.
                        returnObj = new Model.Math.Transform()
                        {
                            TransformMatrix = i.TransformMatrix,
                            Properties = i.Properties,
                            TransformationMatrix = i.TransformationMatrix?.ToArray() ??
                                                   i.TransformMatrix?.SelectMany(v => v).ToArray(),
                            ExternalProperties = extPropDict,
                        };
                        break;
                    default:
                        // Every other type needs an identity, so the conversion stops here with a
                        // message that names both ways to supply one.
                        throw new AlmetiaObjectJsonConverterException(
                            "Unable to derive AlmetiaObjectId from JSON object. Ensure that the object has either an AlmetiaObjectId or a valid external id and type.");
                }
            }

            // These audit and source steps apply to whatever object the branches produced.
            if (returnObj != null)
            {
                // Users come only from the parameters, with no fallback to the JSON. Nested
                // objects therefore always get null users, because the recursive calls do not pass
                // them.
                returnObj.CreatedByUser = createdBy;
                returnObj.ModifiedByUser = modifiedBy;
                // A caller's timestamp takes precedence. For example, passing modifiedTimestamp
                // while the JSON has its own modified time stores the caller's value, and passing
                // nothing stores the JSON's value.
                returnObj.CreatedTimestamp = createdTimestamp ?? jsonObject.CreatedTimestamp;
                returnObj.ModifiedTimestamp = modifiedTimestamp ?? jsonObject.ModifiedTimestamp;
                // The explicit objectState takes precedence. Otherwise the JSON state is cast to
                // the nullable core enum, so a missing state stays null.
                returnObj.State = objectState ?? (Model.ObjectState?)jsonObject.ObjectState;

                // This runs after the switch, so it replaces any SourceProperties a case set, as
                // the transform cases do. The JSON's own source properties are used when present.
                if (jsonObject.SourceProperties != null)
                {
                    returnObj.SourceProperties = SourcePropertiesConverter.Convert(jsonObject.SourceProperties);
                }
                else if (sourceId != null || sourceType != null)
                {
                    // The JSON lacks source properties but has ExternalId data, so they are built
                    // from it. Example: ExternalId "E1" with a type gives SourceId "E1",
                    // SourceSystem set to the type's numeric value, and no tags. With only an id
                    // and no type, SourceSystem becomes 0.
                    var sourceProps = new JsonModel.SourceProperties
                    {
                        SourceId = sourceId,
                        SourceSystem = (uint?)sourceType ?? 0,
                        SourceTags = Array.Empty<uint>()
                    };
                    // The built properties go through the same converter as JSON-supplied ones, so
                    // both paths produce the same core shape.
                    returnObj.SourceProperties = SourcePropertiesConverter.Convert(sourceProps);
                }
                else
                {
                    // The value is cleared explicitly, so an object with no source information
                    // never keeps one that a case assigned.
                    returnObj.SourceProperties = null;
                }
            }

            // The three follow-up conversions run only after every field above is set. Each
            // receives both the JSON object and the converted object.
            ConvertJsonContainedProperties(jsonObject, returnObj);
            ConvertJsonRepresentations(jsonObject, returnObj);
            // View objects get the id map and change set id, so any objects converted there
            // resolve identities the same way as the rest of the graph.
            ConvertJsonViewObjects(jsonObject, returnObj, externalIdMap, changeSetId);

            // Returns the converted object. The method reaches here only after a successful
            // conversion, because unsupported or unidentifiable input throws earlier.
            return returnObj;
        }
    }
}
