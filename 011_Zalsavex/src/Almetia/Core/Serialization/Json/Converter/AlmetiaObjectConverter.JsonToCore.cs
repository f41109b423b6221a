/*
 * Converts a client JSON model object into the matching server core model object. It first works
 * out an identity from the native AlmetiaObjectId, the external id and type, or a lookup in
 * externalIdMap. That identity picks one of three type switches, and each switch builds a concrete
 * core class. Nested objects such as children, points, targets, assets and transforms are
 * converted by recursive calls to the same method. After building the object it stamps users,
 * timestamps, state and source properties, then hands the JSON and the result to three helper
 * converters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model;
using Almetia.Core.Model.External;
using ClientIAlmetiaObject = Almetia.Core.Serialization.Json.Model.IAlmetiaObject;
using ServerIAlmetiaObject = Almetia.Core.Model.IAlmetiaObject;

namespace Almetia.Core.Serialization.Json.Converter;

public static partial class AlmetiaObjectConverter
{
    /// <summary>
    /// Every optional argument overrides or adds to what the JSON carries. Recursive calls for
    /// nested objects pass at most externalIdMap and changeSetId. So timestamps, users,
    /// containerId, objectState and externalProperties given here reach only the top-level object,
    /// and nested objects fall back to their own JSON values. Transforms nested in asset instances
    /// get neither the map nor the change set id. In the shown code changeSetId is never set on an
    /// object: it is only forwarded to recursive calls and to ConvertJsonViewObjects.
    /// </summary>
    public static ServerIAlmetiaObject? Convert(ClientIAlmetiaObject? jsonObject,
        DateTime? modifiedTimestamp = null,
        DateTime? createdTimestamp = null,
        UserManagement.Common.Model.User? createdBy = null,
        UserManagement.Common.Model.User? modifiedBy = null,
        Guid? containerId = null,
        ObjectState? objectState = null,
        Dictionary<ExternalId, Guid>? externalIdMap = null,ExternalProperties? externalProperties = null,Guid? changeSetId = null)
    {
        // A null input gives a null result before any lookup or exception. Nested calls rely on
        // this, so a missing Start, Target or Asset turns into a null property rather than an
        // error.
        if (jsonObject == null)
            return null;

        // objectId may start out null. It can be filled from externalIdMap below, and whether it
        // ends up null decides which of the three branches runs.
        var objectId = jsonObject.AlmetiaObjectId;

        // SourceProperties wins over the older ExternalId field only when its SourceId is
        // non-null. If SourceProperties exists but SourceId is null, the id falls back to
        // jsonObject.ExternalId.
        var externalId = jsonObject.SourceProperties?.SourceId ?? jsonObject.ExternalId;

        // The type rule differs from the id rule: whenever SourceProperties is present its
        // SourceSystem is used, even when SourceId was null. The id and the type can therefore
        // come from different fields. The numeric cast to ExternalIdType does not check that the
        // number is a defined member.
        ExternalIdType? externalIdType = jsonObject.SourceProperties != null ? (ExternalIdType)jsonObject.SourceProperties.SourceSystem : (jsonObject.ExternalIdType.HasValue? (ExternalIdType)jsonObject.ExternalIdType.Value : null);

        // The lookup runs only when the JSON carries no native id and both external id and type
        // are known. An explicit AlmetiaObjectId is never overridden by the map. A map miss
        // leaves objectId null, and the object then falls into the external branch below.
        if (objectId == null && externalId != null && externalIdType != null)
        {
            // A null map just skips the lookup. A hit is keyed on both the external id string and
            // its type, so the same id string under another type does not match.
            if (externalIdMap != null && externalIdMap.TryGetValue(new ExternalId(externalId,externalIdType.Value),out var id))
            {
                // After this assignment the object takes the native-id branch even though its JSON
                // had no AlmetiaObjectId. The Line and Point cases below tell these mapped objects
                // apart from native ones by looking at the JSON's own id.
                objectId = id;
            }
        }
        // The externalProperties argument is only a default. When the JSON has its own
        // ExternalProperties, the converted JSON value replaces the argument completely, with no
        // merge.
        var extProperties = externalProperties;
        if(jsonObject.ExternalProperties != null)
            extProperties = ExternalPropertiesConverter.Convert(jsonObject.ExternalProperties);

        // Each case in the switches below either assigns a newly built object here or throws. The
        // switch picks the first case whose type matches.
        ServerIAlmetiaObject? returnObj = null;
        // Three routes follow: a native or mapped id yields Almetia* objects, external id plus
        // type yields External* objects, and anything else is allowed only for a few id-less value
        // types. The route chosen here decides the concrete class, so changing these conditions
        // changes the output type for existing inputs.
        if (objectId != null) //assume this is an incremental change to an existing object
        {
            // Cases are tested from top to bottom. If one JSON model type derives from another,
            // the derived case must stay above its base, or the base case would catch it and drop
            // the extra fields.
            switch (jsonObject)
            {
                // The deleted object keeps the resolved id, so a deletion found through
                // externalIdMap is recorded against the native id. The parent falls back to the
                // containerId argument when the JSON has none.
                case Json.Model.DeletedObject d:
                    returnObj = new Core.Model.AlmetiaDeletedObject
                    {
                        ObjectId = objectId.Value,
                        ParentObjectId = d.ParentObjectId ?? containerId,
                        DeletedAlmetiaObjectType = d.DeletedAlmetiaObjectType,
                        ExternalProperties = extProperties
                    };
                    break;
                // A reference carries no container, and ToArray gives the core object its own
                // array of the transformation matrix values.
                case Json.Model.Reference r:
                    returnObj = new Core.Model.AlmetiaReference
                    {
                        ObjectId = objectId.Value,
                        Properties = r.Properties,
                        TransformationMatrix = r.TransformationMatrix?.ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                // Contained objects are converted one by one through this method with only the map
                // and change set id. A null list becomes an empty list, and a null entry in the
                // list stays null. MimeType is derived from ImageType only when one is set. Each
                // representation keeps only its id, MIME type and tags.
                case Json.Model.Assets.Sheet sheet:
                    returnObj = new Core.Model.Assets.Sheet
                    {
                        ObjectId = objectId.Value,
                        ContainedAlmetiaObjects = sheet.AlmetiaObjects?.Select(o => Convert(o,externalIdMap:externalIdMap,changeSetId:changeSetId)).ToList() ?? new List<ServerIAlmetiaObject>(),
                        ContainedInstanceAssetIds = sheet.ContainedInstanceAssetIds,
                        MimeType = sheet.ImageType.HasValue
                            ? MimeExtensions.ToMimeString(sheet.ImageType.Value)
                            : null,
                        Name = sheet.Name,
                        Height = sheet.Height,
                        Width = sheet.Width,
                        Properties = sheet.Properties,
                        TransformationMatrix = sheet.TransformationMatrix?.ToArray(),
                        PropertyBlobRepresentations = sheet.Representations?.Select(r =>
                            new Core.Model.Representation()
                            {
                                RepresentationId = r.RepresentationId,
                                MimeType = r.MimeType,
                                Tags = r.Tags
                            }).ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                // Builds the same shape as Sheet, with Scale added on top of the shared asset
                // fields.
                case Json.Model.Assets.ViewAsset view:
                    returnObj = new Core.Model.Assets.ViewAsset
                    {
                        ObjectId = objectId.Value,
                        ContainedAlmetiaObjects = view.AlmetiaObjects?.Select(o => Convert(o,externalIdMap:externalIdMap,changeSetId:changeSetId)).ToList() ?? new List<ServerIAlmetiaObject>(),
                        ContainedInstanceAssetIds = view.ContainedInstanceAssetIds,
                        MimeType = view.ImageType.HasValue
                            ? MimeExtensions.ToMimeString(view.ImageType.Value)
                            : null,
                        Name = view.Name,
                        Height = view.Height,
                        Width = view.Width,
                        Properties = view.Properties,
                        TransformationMatrix = view.TransformationMatrix?.ToArray(),
                        PropertyBlobRepresentations = view.Representations?.Select(r =>
                            new Core.Model.Representation()
                            {
                                RepresentationId = r.RepresentationId,
                                MimeType = r.MimeType,
                                Tags = r.Tags
                            }).ToArray(),
                        ExternalProperties = extProperties,
                        Scale = view.Scale
                    };
                    break;
                // Same asset mapping as Sheet. The generation fields (service, inputs, output
                // properties, source reference and generating change set) are copied as they are,
                // without conversion.
                case Json.Model.Assets.GeneratedStaticAsset genAsset:
                    returnObj = new Core.Model.Assets.GeneratedStaticAsset
                    {
                        ObjectId = objectId.Value,
                        ContainedAlmetiaObjects = genAsset.AlmetiaObjects?.Select(o => Convert(o,externalIdMap:externalIdMap,changeSetId:changeSetId)).ToList() ?? new List<ServerIAlmetiaObject>(),
                        ContainedInstanceAssetIds = genAsset.ContainedInstanceAssetIds,
                        MimeType = genAsset.ImageType.HasValue
                            ? MimeExtensions.ToMimeString(genAsset.ImageType.Value)
                            : null,
                        Name = genAsset.Name,
                        Height = genAsset.Height,
                        Width = genAsset.Width,
                        Properties = genAsset.Properties,
                        TransformationMatrix = genAsset.TransformationMatrix?.ToArray(),
                        PropertyBlobRepresentations = genAsset.Representations?.Select(r =>
                            new Core.Model.Representation()
                            {
                                RepresentationId = r.RepresentationId,
                                MimeType = r.MimeType,
                                Tags = r.Tags
                            }).ToArray(),
                        ExternalProperties = extProperties,
                        GeneratingService = genAsset.GeneratingService,
                        GeneratingInputObjects = genAsset.GeneratingInputObjects,
                        GeneratingInputProperties = genAsset.GeneratingInputProperties,
                        GeneratedOutputProperties = genAsset.GeneratedOutputProperties,
                        SourceReferenceObject = genAsset.SourceReferenceObject,
                        GeneratingChangesetId = genAsset.GeneratingChangesetId
                    };
                    break;
                // Plain static asset with the shared asset fields and nothing extra. It must stay
                // below GeneratedStaticAsset if that type derives from this one.
                case Json.Model.Assets.StaticAsset asset:
                    returnObj = new Core.Model.Assets.StaticAsset
                    {
                        ObjectId = objectId.Value,
                        ContainedAlmetiaObjects = asset.AlmetiaObjects?.Select(o => Convert(o,externalIdMap:externalIdMap,changeSetId:changeSetId)).ToList() ?? new List<ServerIAlmetiaObject>(),
                        ContainedInstanceAssetIds = asset.ContainedInstanceAssetIds,
                        MimeType = asset.ImageType.HasValue
                            ? MimeExtensions.ToMimeString(asset.ImageType.Value)
                            : null,
                        Name = asset.Name,
                        Height = asset.Height,
                        Width = asset.Width,
                        Properties = asset.Properties,
                        TransformationMatrix = asset.TransformationMatrix?.ToArray(),
                        PropertyBlobRepresentations = asset.Representations?.Select(r =>
                            new Core.Model.Representation()
                            {
                                RepresentationId = r.RepresentationId,
                                MimeType = r.MimeType,
                                Tags = r.Tags
                            }).ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                // A sheet set maps only children, contained instance ids, name and properties. It
                // has no MIME type, size or representations.
                case Json.Model.Assets.SheetSet set:
                    returnObj = new Core.Model.Assets.SheetSet
                    {
                        ObjectId = objectId.Value,
                        ContainedAlmetiaObjects = set.AlmetiaObjects?.Select(o => Convert(o,externalIdMap:externalIdMap,changeSetId:changeSetId)).ToList() ?? new List<ServerIAlmetiaObject>(),
                        ContainedInstanceAssetIds = set.ContainedInstanceAssetIds,
                        Name = set.Name,
                        Properties = set.Properties,
                        TransformationMatrix = set.TransformationMatrix?.ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                // Maps the same reduced set of fields as SheetSet.
                case Json.Model.Assets.ThreeDModelDynamicAsset three:
                    returnObj = new Core.Model.Assets.ThreeDModelDynamicAsset
                    {
                        ObjectId = objectId.Value,
                        ContainedAlmetiaObjects = three.AlmetiaObjects?.Select(o => Convert(o,externalIdMap:externalIdMap,changeSetId:changeSetId)).ToList() ?? new List<ServerIAlmetiaObject>(),
                        ContainedInstanceAssetIds = three.ContainedInstanceAssetIds,
                        Name = three.Name,
                        Properties = three.Properties,
                        TransformationMatrix = three.TransformationMatrix?.ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                // Dimensionality is cast by number from the JSON value into BoardDimensionality,
                // and stays null when the JSON leaves it out. Children are converted as for
                // assets.
                case Json.Model.Board board:
                    returnObj = new Core.Model.Board
                    {
                        Dimensionality =  board.Dimensionality.HasValue ? (BoardDimensionality)board.Dimensionality.Value : null,
                        ObjectId = objectId.Value,
                        Name = board.Name,
                        ContainedAlmetiaObjects =
                            board.AlmetiaObjects?.Select(o => Convert(o, externalIdMap:externalIdMap,changeSetId:changeSetId))
                                .ToList() ?? new List<ServerIAlmetiaObject>(),
                        Properties = board.Properties,
                        TransformationMatrix = board.TransformationMatrix?.ToArray(),
                        ExternalProperties = extProperties,
                        HomeViewId = board.HomeViewId
                    };
                    break;
                case Json.Model.Geometry.Line line:
                    // This tests the JSON's own AlmetiaObjectId, not the resolved objectId. A
                    // line whose id came only from externalIdMap therefore still becomes an
                    // ExternalLine, keyed by its external id, and the mapped id is not stored on
                    // it.
                    if (line.AlmetiaObjectId == null)
                    {
                        // To get here, objectId must be non-null while the line's own id is null.
                        // That can only happen through the map lookup, which needs both externalId
                        // and externalIdType, so both are set and GetValueOrDefault returns the
                        // real type. A null Start or End gives a null property, because the ! only
                        // silences the compiler.
                        returnObj = new Core.Model.Geometry.ExternalLine(externalId, externalIdType.GetValueOrDefault())
                        {
                            Start = (Core.Model.Geometry.Point)Convert(line.Start,externalIdMap:externalIdMap,changeSetId:changeSetId)!,
                            End = (Core.Model.Geometry.Point)Convert(line.End,externalIdMap:externalIdMap,changeSetId:changeSetId)!,
                            Properties = line.Properties,
                            TransformationMatrix = line.TransformationMatrix?.ToArray(),
                            ContainerId = line.ParentObjectId ?? containerId,
                            ExternalProperties = extProperties
                        };
                    }
                    else
                    {
                        // Here the resolved objectId equals the JSON's own id, since no map lookup
                        // runs when that id is present. End points are converted separately and
                        // may each come out as a native, external or plain point.
                        returnObj = new Core.Model.Geometry.AlmetiaLine()
                        {
                            ObjectId = line.AlmetiaObjectId.Value,
                            Start = (Core.Model.Geometry.Point)Convert(line.Start,externalIdMap:externalIdMap,changeSetId:changeSetId)!,
                            End = (Core.Model.Geometry.Point)Convert(line.End,externalIdMap:externalIdMap,changeSetId:changeSetId)!,
                            Properties = line.Properties,
                            TransformationMatrix = line.TransformationMatrix?.ToArray(),
                            ContainerId = line.ParentObjectId ?? containerId,
                            ExternalProperties = extProperties
                        };

                    }
                    break;
                // Points go through this method with the map but without the change set id. If the
                // JSON has no Points, the native polyline keeps Points null, while the external
                // branch below uses an empty array. Unit is cast by number.
                case Json.Model.Geometry.PolyLine polyline:
                    returnObj = new Core.Model.Geometry.AlmetiaPolyLine()
                    {
                        ObjectId = objectId.Value,
                        Points = polyline.Points?.Select(p => (Core.Model.Geometry.Point)Convert(p,externalIdMap:externalIdMap)!).ToArray(),
                        Unit = (Core.Model.Geometry.Unit)polyline.Unit,
                        Properties = polyline.Properties,
                        TransformationMatrix = polyline.TransformationMatrix?.ToArray(),
                        ContainerId = polyline.ParentObjectId ?? containerId,
                        ExternalProperties = extProperties
                    };
                    break;
                // Vertex, face, colour and texture data are assigned directly from the JSON. The
                // JSON BaseColor's Map becomes MapId, and a missing BaseColor stays null.
                case Json.Model.Geometry.Mesh m:
                    returnObj = new Core.Model.Geometry.AlmetiaMesh()
                    {
                        ObjectId = objectId.Value,
                        Vertices = m.Vertices,
                        Faces = m.Faces,
                        Colors = m.Colors,
                        TextureCoords = m.TextureCoords,
                        Unit = (Core.Model.Geometry.Unit)m.Unit,
                        BaseColor = m.BaseColor == null
                            ? null
                            : new Core.Model.Geometry.BaseColor()
                            {
                                Color = m.BaseColor.Color,
                                ColorSpace = m.BaseColor.ColorSpace,
                                MapId = m.BaseColor.Map
                            },
                        Opacity = m.Opacity,
                        Properties = m.Properties,
                        TransformationMatrix = m.TransformationMatrix?.ToArray(),
                        PropertyBlobRepresentations = m.Representations?.Select(r =>
                            new Core.Model.Representation()
                            {
                                RepresentationId = r.RepresentationId,
                                MimeType = r.MimeType,
                                Tags = r.Tags
                            }).ToArray(),
                        ContainerId = m.ParentObjectId ?? containerId,
                        ExternalProperties = extProperties
                    };
                    break;
                // Target is converted with this same method, so any supported object type can be a
                // target. A null target gives a null Target. Status goes through
                // CommentStatusConverter rather than a numeric cast.
                case Json.Model.Comment c:
                    returnObj = new Core.Model.AlmetiaComment()
                    {
                        ObjectId = objectId.Value,
                        Content = c.Content,
                        Target = Convert(c.Target,externalIdMap:externalIdMap,changeSetId:changeSetId),
                        TargetTransformationMatrix = c.TargetTransformationMatrix?.ToArray(),
                        ContentEditedBy = c.ContentEditedBy,
                        ContentEditedTimestamp = c.ContentEditedTimestamp,
                        Properties = c.Properties,
                        TransformationMatrix = c.TransformationMatrix?.ToArray(),
                        ContainerId = c.ParentObjectId ?? containerId,
                        ExternalProperties = extProperties,
                        Mentions = c.Mentions?.ToArray(),
                        Status = CommentStatusConverter.ToCore(c.Status)
                    };
                    break;
                // Unlike assets and boards, a frame stores its converted children in
                // AlmetiaObjects, and a missing list becomes an empty list.
                case Json.Model.Frame frame:
                    returnObj = new Core.Model.Frame()
                    {
                        ObjectId = objectId.Value,
                        AlmetiaObjects = frame.AlmetiaObjects?.Select(o => Convert(o,externalIdMap:externalIdMap,changeSetId:changeSetId)).ToList() ??
                                      new List<ServerIAlmetiaObject>(),
                        Name = frame.Name,
                        Width = frame.Width,
                        Height = frame.Height,
                        Plane = frame.Plane,
                        ContainerId = frame.ParentObjectId ?? containerId,
                        Properties = frame.Properties,
                        TransformationMatrix = frame.TransformationMatrix?.ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                // Asset is converted recursively with the map and change set id. Transform is
                // converted with no map, and the as cast leaves it null if the result is not a
                // core Transform. Styles are converted one by one by StyleComponentConverter.
                case Json.Model.Assets.AssetInstance instance:
                    returnObj = new Core.Model.Assets.AlmetiaAssetInstance()
                    {
                        ObjectId = objectId.Value,
                        Asset = instance.Asset != null
                            ? Convert(instance.Asset,externalIdMap:externalIdMap,changeSetId:changeSetId)
                            : null,
                        Transform = Convert(instance.Transform) as Core.Model.Math.Transform,
                        Plane = instance.Plane,
                        Name = instance.Name,
                        ContainerId = instance.ParentObjectId ?? containerId,
                        Properties = instance.Properties,
                        TransformationMatrix = instance.TransformationMatrix?.ToArray(),
                        Order = instance.Order,
                        Width = instance.Width,
                        Height = instance.Height,
                        Styles = instance.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                // The view's Name is not stored on its own. MergeViewProperties folds it into
                // Properties together with the JSON properties.
                case Json.Model.View view:
                    returnObj = new Core.Model.AlmetiaView
                    {
                        ObjectId = objectId.Value,
                        GalleryOrder = view.GalleryOrder,
                        ContainerId = view.ParentObjectId ?? containerId,
                        Properties = MergeViewProperties(view.Properties, view.Name),
                        TransformationMatrix = view.TransformationMatrix?.ToArray(),
                        Snapshot = view.Snapshot,
                        ExternalProperties = extProperties
                    };
                    break;
                // Maps only the identity, container, properties and transformation matrix shared
                // by the other cases.
                case Json.Model.ViewAnnotationSymbol symbol:
                    returnObj = new Core.Model.ViewAnnotationSymbol()
                    {
                        ObjectId = objectId.Value,
                        ContainerId = symbol.ParentObjectId ?? containerId,
                        Properties = symbol.Properties,
                        TransformationMatrix = symbol.TransformationMatrix?.ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                // Viewport adds Scale and Bounds, copied unchanged, to the shared fields.
                case Json.Model.Viewport viewport:
                    returnObj = new Core.Model.Viewport()
                    {
                        ObjectId = objectId.Value,
                        ContainerId = viewport.ParentObjectId ?? containerId,
                        Name = viewport.Name,
                        Properties = viewport.Properties,
                        TransformationMatrix = viewport.TransformationMatrix?.ToArray(),
                        ExternalProperties = extProperties,
                        Scale = viewport.Scale,
                        Bounds = viewport.Bounds
                    };
                    break;
                // Contents is passed through unchanged, and the shared container and property
                // fields are mapped as elsewhere.
                case Json.Model.EcsObject eco:
                    returnObj = new Core.Model.EcsObject()
                    {
                        ObjectId = objectId.Value,
                        Contents = eco.Contents,
                        ContainerId = eco.ParentObjectId ?? containerId,
                        Properties = eco.Properties,
                        TransformationMatrix = eco.TransformationMatrix?.ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                // Styles use the same StyleComponentConverter as asset instances and sketches, and
                // Order and Plane are copied as they are.
                case Json.Model.TextObject textObject:
                    returnObj = new Core.Model.TextObject()
                    {
                        ObjectId = objectId.Value,
                        Content = textObject.Content,
                        Width = textObject.Width,
                        Plane = textObject.Plane,
                        Order = textObject.Order,
                        Styles = textObject.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        ContainerId = textObject.ParentObjectId ?? containerId,
                        Properties = textObject.Properties,
                        TransformationMatrix = textObject.TransformationMatrix?.ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                // As with lines, a point that reached this branch only through the map becomes an
                // ExternalPoint keyed by its external id rather than an AlmetiaPoint.
                case Json.Model.Geometry.Point pt:
                    if (pt.AlmetiaObjectId == null)
                    {
                        if(externalId == null && externalIdType == null)
                            returnObj = new Core.Model.Geometry.Point()
                            {
                                X = pt.X,
                                Y = pt.Y,
                                Z = pt.Z,
                                Unit = (Core.Model.Geometry.Unit)pt.Unit,
                                ContainerId = pt.ParentObjectId ?? containerId,
                                Properties = pt.Properties,
                                TransformationMatrix = pt.TransformationMatrix?.ToArray(),
                                ExternalProperties = extProperties
                            };
                        else
                            returnObj = new Core.Model.Geometry.ExternalPoint(externalId ?? string.Empty, externalIdType.GetValueOrDefault())
                            {
                                X = pt.X,
                                Y = pt.Y,
                                Z = pt.Z,
                                Unit = (Core.Model.Geometry.Unit)pt.Unit,
                                ContainerId = pt.ParentObjectId ?? containerId,
                                Properties = pt.Properties,
                                TransformationMatrix = pt.TransformationMatrix?.ToArray(),
                                ExternalProperties = extProperties
                            };
                    }
                    else
                    {
                        // The native point takes its id from the JSON, which matches objectId in
                        // this case. Coordinates and Unit are copied, with Unit cast by number.
                        returnObj = new Core.Model.Geometry.AlmetiaPoint()
                        {
                            ObjectId = pt.AlmetiaObjectId.Value,
                            X = pt.X,
                            Y = pt.Y,
                            Z = pt.Z,
                            Unit = (Core.Model.Geometry.Unit)pt.Unit,
                            ContainerId = pt.ParentObjectId ?? containerId,
                            Properties = pt.Properties,
                            TransformationMatrix = pt.TransformationMatrix?.ToArray(),
                            ExternalProperties = extProperties
                        };
                    }
                    break;
                // The sketch cases share one shape: user points, sketch transform, plane,
                // geometry, styles and order are copied, and Styles is converted one by one.
                case Json.Model.SketchLine sl:
                    returnObj = new Core.Model.SketchLine()
                    {
                        ObjectId = objectId.Value,
                        UserPoints = sl.UserPoints,
                        SketchTransform = sl.SketchTransform,
                        Plane = sl.Plane,
                        Geometry = sl.Geometry,
                        Styles = sl.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        Order = sl.Order,
                        Properties = sl.Properties,
                        TransformationMatrix = sl.TransformationMatrix?.ToArray(),
                        ContainerId = sl.ParentObjectId ?? containerId,
                        ExternalProperties = extProperties
                    };
                    break;
                case Json.Model.SketchFreehand sfh:
                    returnObj = new Core.Model.SketchFreehand()
                    {
                        ObjectId = objectId.Value,
                        UserPoints = sfh.UserPoints,
                        SketchTransform = sfh.SketchTransform,
                        Plane = sfh.Plane,
                        Geometry = sfh.Geometry,
                        Styles = sfh.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        Order = sfh.Order,
                        Properties = sfh.Properties,
                        TransformationMatrix = sfh.TransformationMatrix?.ToArray(),
                        ContainerId = sfh.ParentObjectId ?? containerId,
                        ExternalProperties = extProperties
                    };
                    break;
                // Same as the other sketches, plus Length and Width.
                case Json.Model.SketchRectangle sr:
                    returnObj = new Core.Model.SketchRectangle()
                    {
                        ObjectId = objectId.Value,
                        UserPoints = sr.UserPoints,
                        SketchTransform = sr.SketchTransform,
                        Plane = sr.Plane,
                        Length = sr.Length,
                        Width = sr.Width,
                        Geometry = sr.Geometry,
                        Styles = sr.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        Order = sr.Order,
                        Properties = sr.Properties,
                        TransformationMatrix = sr.TransformationMatrix?.ToArray(),
                        ContainerId = sr.ParentObjectId ?? containerId,
                        ExternalProperties = extProperties
                    };
                    break;
                case Json.Model.SketchPolyline sp:
                    returnObj = new Core.Model.SketchPolyline()
                    {
                        ObjectId = objectId.Value,
                        UserPoints = sp.UserPoints,
                        SketchTransform = sp.SketchTransform,
                        Plane = sp.Plane,
                        Geometry = sp.Geometry,
                        Styles = sp.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        Order = sp.Order,
                        Properties = sp.Properties,
                        TransformationMatrix = sp.TransformationMatrix?.ToArray(),
                        ContainerId = sp.ParentObjectId ?? containerId,
                        ExternalProperties = extProperties
                    };
                    break;
                // When the JSON has no flat TransformationMatrix, it is built by joining the rows
                // of TransformMatrix in order. For example, [[1,0],[0,1]] becomes [1,0,0,1]. The
                // core Transform gets no ObjectId, so the resolved id is not kept on it.
                case Json.Model.Math.Transform t:
                    returnObj = new Core.Model.Math.Transform()
                    {
                        TransformMatrix = t.TransformMatrix,
                        TransformationMatrix = (t.TransformationMatrix ?? t.TransformMatrix?.SelectMany(v => v).ToList())?.ToArray(),
                        Properties = t.Properties,
                        ExternalProperties = extProperties,
                        SourceProperties = t.SourceProperties == null ? null : SourcePropertiesConverter.Convert(t.SourceProperties)
                    };
                    break;
                default:
                    // An unknown JSON type with a usable id ends here with
                    // AlmetiaObjectJsonConverterException, which names the runtime type.
                    throw new AlmetiaObjectJsonConverterException($"Cannot convert from {jsonObject.GetType()} to IAlmetiaObject.");
            }
        }
        else if (externalId != null && externalIdType != null) //assume it's external, where external is ALMETIA JSON or other source
        {
            // This branch is reached only when the JSON has no native id and either the map was
            // null or it had no entry for the pair. Every object built here is keyed by the
            // external id and its type.
            switch (jsonObject)
            {
                // Unlike the native branch, the external deleted object does not carry
                // DeletedAlmetiaObjectType.
                case Json.Model.DeletedObject d:
                    returnObj = new Core.Model.ExternalDeletedObject(externalId, externalIdType.Value)
                    {
                        ParentObjectId = d.ParentObjectId ?? containerId,
                        ExternalProperties = extProperties
                    };
                    break;
                case Json.Model.Reference r:
                    returnObj = new Core.Model.ExternalReference(externalId,externalIdType.Value)
                    {
                        Properties = r.Properties,
                        TransformationMatrix = r.TransformationMatrix?.ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                // Asset types have no external form. An asset without a native id that the map
                // cannot resolve stops the whole conversion, including the conversion of any
                // parent whose children list holds it.
                case Json.Model.Assets.SheetSet:
                case Json.Model.Assets.Sheet:
                case Json.Model.Assets.ViewAsset:
                case Json.Model.Assets.StaticAsset:
                case Json.Model.Assets.GeneratedStaticAsset:
                    throw new NotImplementedException("Only native Almetia Images are supported.");
                // Comments likewise need a native id or a map hit.
                case Json.Model.Comment:
                    throw new NotImplementedException("Only native Almetia comments are supported.");
                case Json.Model.Geometry.Point pt:
                    returnObj = new Core.Model.Geometry.ExternalPoint(externalId, externalIdType.Value)
                    {
                        Unit = (Core.Model.Geometry.Unit)pt.Unit,
                        X = pt.X,
                        Y = pt.Y,
                        Z = pt.Z,
                        ContainerId = pt.ParentObjectId ?? containerId,
                        Properties = pt.Properties,
                        TransformationMatrix = pt.TransformationMatrix?.ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                // The external line's end points are resolved on their own. A point with its own
                // AlmetiaObjectId still becomes an AlmetiaPoint inside an external line.
                case Json.Model.Geometry.Line line:
                    returnObj = new Core.Model.Geometry.ExternalLine(externalId, externalIdType.Value)
                    {
                        Start = (Core.Model.Geometry.Point)Convert(line.Start,externalIdMap:externalIdMap,changeSetId:changeSetId)!,
                        End = (Core.Model.Geometry.Point)Convert(line.End,externalIdMap:externalIdMap,changeSetId:changeSetId)!,
                        ContainerId = line.ParentObjectId ?? containerId,
                        Properties = line.Properties,
                        TransformationMatrix = line.TransformationMatrix?.ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                // A missing Points list becomes an empty array here. Points are converted with the
                // map but without the change set id.
                case Json.Model.Geometry.PolyLine polyline:
                    returnObj = new Core.Model.Geometry.ExternalPolyLine(externalId, externalIdType.Value)
                    {
                        Unit = (Core.Model.Geometry.Unit)polyline.Unit,
                        Points = polyline.Points?.Select(p => (Core.Model.Geometry.Point)Convert(p,externalIdMap:externalIdMap)!).ToArray()
                                 ?? Array.Empty<Core.Model.Geometry.Point>(),
                        ContainerId = polyline.ParentObjectId ?? containerId,
                        Properties = polyline.Properties,
                        TransformationMatrix = polyline.TransformationMatrix?.ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                // The external mesh copies the same geometry and colour data as the native one but
                // does not map Representations.
                case Json.Model.Geometry.Mesh m:
                    returnObj = new Core.Model.Geometry.ExternalMesh(externalId, externalIdType.Value)
                    {
                        Unit = (Core.Model.Geometry.Unit)m.Unit,
                        Faces = m.Faces,
                        Vertices = m.Vertices,
                        Colors = m.Colors,
                        TextureCoords = m.TextureCoords,
                        BaseColor = m.BaseColor == null
                            ? null
                            : new Core.Model.Geometry.BaseColor()
                            {
                                Color = m.BaseColor.Color,
                                ColorSpace = m.BaseColor.ColorSpace,
                                MapId = m.BaseColor.Map
                            },
                        Opacity = m.Opacity,
                        ContainerId = m.ParentObjectId ?? containerId,
                        Properties = m.Properties,
                        TransformationMatrix = m.TransformationMatrix?.ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                // Same mapping as the native asset instance, keyed by the external id instead of
                // an ObjectId.
                case Json.Model.Assets.AssetInstance ai:
                    returnObj = new Core.Model.Assets.ExternalAssetInstance(externalId, externalIdType.Value)
                    {
                        Asset = ai.Asset != null
                            ? Convert(ai.Asset,externalIdMap:externalIdMap,changeSetId:changeSetId)
                            : null,
                        Name = ai.Name,
                        Plane = ai.Plane,
                        Transform = Convert(ai.Transform) as Core.Model.Math.Transform,
                        ContainerId = ai.ParentObjectId ?? containerId,
                        Properties = ai.Properties,
                        TransformationMatrix = ai.TransformationMatrix?.ToArray(),
                        Order = ai.Order,
                        Width = ai.Width,
                        Height = ai.Height,
                        Styles = ai.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                // Same transform mapping as in the native branch, including the flattening of rows
                // when the flat matrix is missing.
                case Json.Model.Math.Transform t:
                    returnObj = new Core.Model.Math.Transform()
                    {
                        TransformMatrix = t.TransformMatrix,
                        TransformationMatrix = (t.TransformationMatrix ?? t.TransformMatrix?.SelectMany(v => v).ToList())?.ToArray(),
                        Properties = t.Properties,
                        ExternalProperties = extProperties,
                        SourceProperties = t.SourceProperties == null ? null : SourcePropertiesConverter.Convert(t.SourceProperties)
                    };
                    break;
                default:
                    // The external branch throws NotSupportedException for unknown types, while
                    // the other two branches throw AlmetiaObjectJsonConverterException. Callers
                    // that catch one type do not catch the other.
                    throw new NotSupportedException($"No Json Converter for found for {jsonObject.GetType()}");
            }
        }
        else
        {
            // Reached when no id could be resolved and the external id or type is missing. Only
            // plain points and transforms can be built without an identity.
            switch (jsonObject)
            {
                // A reference without identity would point at nothing, so it is rejected rather
                // than built.
                case Json.Model.Reference:
                    throw new AlmetiaObjectJsonConverterException("Reference objects must have either an AlmetiaObjectId or external ID information.");
                case Json.Model.Geometry.Point pt:
                    // This plain point does not set ContainerId, so both the JSON's ParentObjectId
                    // and the containerId argument are ignored on this path.
                    returnObj = new Core.Model.Geometry.Point()
                    {
                        Unit = (Core.Model.Geometry.Unit)pt.Unit,
                        X = pt.X,
                        Y = pt.Y,
                        Z = pt.Z,
                        Properties = pt.Properties,
                        TransformationMatrix = pt.TransformationMatrix?.ToArray(),
                        ExternalProperties = extProperties
                    };
                    break;
                case Json.Model.Math.Transform t:
                    // Same transform mapping as the other branches, without the SourceProperties
                    // mapping those branches set on the transform.
                    returnObj = new Core.Model.Math.Transform()
                    {
                        TransformMatrix = t.TransformMatrix,
                        TransformationMatrix = (t.TransformationMatrix ?? t.TransformMatrix?.SelectMany(v => v).ToList())?.ToArray(),
                        Properties = t.Properties,
                        ExternalProperties = extProperties
                    };
                    break;
                default:
                    // Any other type without a resolvable identity is rejected with
                    // AlmetiaObjectJsonConverterException.
                    throw new AlmetiaObjectJsonConverterException("Unable to derive AlmetiaObjectId from JSON object. Ensure that the object has either an AlmetiaObjectId or a valid external id and type.");
            }
        }

        //apply any additional passed-in values to the object
        if (returnObj != null)
        {
            // Users come only from the arguments and are set even when null. Nested objects, which
            // are converted without users, always end up with null users.
            returnObj.CreatedByUser = createdBy;
            returnObj.ModifiedByUser = modifiedBy;
            // Timestamps passed as arguments override the JSON values, and the JSON values are
            // used only when no argument is given.
            returnObj.CreatedTimestamp = createdTimestamp ?? jsonObject.CreatedTimestamp;
            returnObj.ModifiedTimestamp = modifiedTimestamp ?? jsonObject.ModifiedTimestamp;
            // An explicit objectState argument wins. Otherwise the JSON state is cast to
            // ObjectState, and null passes through.
            returnObj.State = objectState ?? (ObjectState?)jsonObject.ObjectState;
            // SourceProperties from the JSON always win, even over the id and type resolved above.
            // This assignment replaces anything a case set earlier.
            if (jsonObject.SourceProperties != null)
                returnObj.SourceProperties = SourcePropertiesConverter.Convert(jsonObject.SourceProperties);
            else
            {
                // When the JSON has no SourceProperties but an external id or type was found,
                // equivalent SourceProperties are built from them. A missing type is stored as
                // SourceSystem 0, and the tags are empty.
                if(externalId != null || externalIdType != null)
                    returnObj.SourceProperties = SourcePropertiesConverter.Convert(new Json.Model.SourceProperties()
                    {
                        SourceId = externalId,
                        SourceSystem = (uint)((byte?)externalIdType ?? 0),
                        SourceTags = Array.Empty<uint>()
                    });
                else
                    returnObj.SourceProperties = null;
            }
        }

        // These run even when returnObj is null and after the object is fully built, because they fill in
        // contained properties, representations and view objects on the finished instance.
        ConvertJsonContainedProperties(jsonObject,returnObj);
        ConvertJsonRepresentations(jsonObject,returnObj);
        // View objects get the map and the change set id so that ids inside them resolve the same
        // way as in the recursive calls above.
        ConvertJsonViewObjects(jsonObject,returnObj,externalIdMap,changeSetId);
        
        // The result is the same instance the helper converters above received, so whatever they
        // set on it is included.
        return returnObj;
    }
}
