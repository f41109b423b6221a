/*
 * Converts one deserialized JSON-model Almetia object into its core-model counterpart, as one part
 * of the partial AlmetiaObjectConverter class. A single type switch picks the core type and copies
 * that kind's fields. Nested content goes back through Convert so a whole tree is mapped in one
 * call: children, an asset instance's asset and transform, line and polyline points, and a
 * comment's target. Once the switch has built the object, four shared helpers run in a fixed order
 * on the same jsonObj and the new core object. Lines and points differ from the other kinds: they
 * choose their core subtype from whether the JSON carries its own id and from the source
 * properties.
 */
namespace Almetia.Core.Serialization.Json.Converter
{
    using System;
    using System.Linq;
    using Almetia.Core.Model;
    using Almetia.Core.Model.Geometry;

    using AlmetiaAssetInstanceCore = Almetia.Core.Model.Assets.AlmetiaAssetInstance;
    using AlmetiaComment = Almetia.Core.Serialization.Json.Model.Comment;
    using AlmetiaCommentCore = Almetia.Core.Model.AlmetiaComment;
    using AlmetiaDeletedObject = Almetia.Core.Serialization.Json.Model.DeletedObject;
    using AlmetiaDeletedObjectCore = Almetia.Core.Model.AlmetiaDeletedObject;
    using AlmetiaMesh = Almetia.Core.Serialization.Json.Model.Geometry.Mesh;
    using AlmetiaPointCore = Almetia.Core.Model.Geometry.AlmetiaPoint;
    using AlmetiaReference = Almetia.Core.Serialization.Json.Model.Reference;
    using AlmetiaReferenceCore = Almetia.Core.Model.AlmetiaReference;
    using AlmetiaTransform = Almetia.Core.Serialization.Json.Model.Math.Transform;
    using AlmetiaTransformCore = Almetia.Core.Model.Math.Transform;
    using AlmetiaView = Almetia.Core.Serialization.Json.Model.View;
    using AlmetiaViewCore = Almetia.Core.Model.AlmetiaView;
    using AssetInstance = Almetia.Core.Serialization.Json.Model.Assets.AssetInstance;
    using Board = Almetia.Core.Serialization.Json.Model.Board;
    using BoardCore = Almetia.Core.Model.Board;
    using EcsObject = Almetia.Core.Serialization.Json.Model.EcsObject;
    using EcsObjectCore = Almetia.Core.Model.EcsObject;
    using Frame = Almetia.Core.Serialization.Json.Model.Frame;
    using FrameCore = Almetia.Core.Model.Frame;
    using GeneratedStaticAsset = Almetia.Core.Serialization.Json.Model.Assets.GeneratedStaticAsset;
    using GeneratedStaticAssetCore = Almetia.Core.Model.Assets.GeneratedStaticAsset;
    using IAlmetiaObjectCore = Almetia.Core.Model.IAlmetiaObject;
    using Line = Almetia.Core.Serialization.Json.Model.Geometry.Line;
    using LineCore = Almetia.Core.Model.Geometry.AlmetiaLine;
    using MeshCore = Almetia.Core.Model.Geometry.AlmetiaMesh;
    using Point = Almetia.Core.Serialization.Json.Model.Geometry.Point;
    using PointCore = Almetia.Core.Model.Geometry.Point;
    using PolyLine = Almetia.Core.Serialization.Json.Model.Geometry.PolyLine;
    using PolyLineCore = Almetia.Core.Model.Geometry.AlmetiaPolyLine;
    using Sheet = Almetia.Core.Serialization.Json.Model.Assets.Sheet;
    using SheetCore = Almetia.Core.Model.Assets.Sheet;
    using SheetSet = Almetia.Core.Serialization.Json.Model.Assets.SheetSet;
    using SheetSetCore = Almetia.Core.Model.Assets.SheetSet;
    using Sketch = Almetia.Core.Serialization.Json.Model.Assets.Sketch;
    using SketchCore = Almetia.Core.Model.Assets.Sketch;
    using SketchFreehand = Almetia.Core.Serialization.Json.Model.SketchFreehand;
    using SketchFreehandCore = Almetia.Core.Model.SketchFreehand;
    using SketchLine = Almetia.Core.Serialization.Json.Model.SketchLine;
    using SketchLineCore = Almetia.Core.Model.SketchLine;
    using SketchPolyline = Almetia.Core.Serialization.Json.Model.SketchPolyline;
    using SketchPolylineCore = Almetia.Core.Model.SketchPolyline;
    using SketchRectangle = Almetia.Core.Serialization.Json.Model.SketchRectangle;
    using SketchRectangleCore = Almetia.Core.Model.SketchRectangle;
    using StaticAsset = Almetia.Core.Serialization.Json.Model.Assets.StaticAsset;
    using StaticAssetCore = Almetia.Core.Model.Assets.StaticAsset;
    using TextObject = Almetia.Core.Serialization.Json.Model.TextObject;
    using TextObjectCore = Almetia.Core.Model.TextObject;
    using ThreeDModelDynamicAsset = Almetia.Core.Serialization.Json.Model.Assets.ThreeDModelDynamicAsset;
    using ThreeDModelDynamicAssetCore = Almetia.Core.Model.Assets.ThreeDModelDynamicAsset;
    using ViewAnnotationSymbol = Almetia.Core.Serialization.Json.Model.ViewAnnotationSymbol;
    using ViewAnnotationSymbolCore = Almetia.Core.Model.ViewAnnotationSymbol;
    using ViewAsset = Almetia.Core.Serialization.Json.Model.Assets.ViewAsset;
    using ViewAssetCore = Almetia.Core.Model.Assets.ViewAsset;
    using Viewport = Almetia.Core.Serialization.Json.Model.Viewport;
    using ViewportCore = Almetia.Core.Model.Viewport;

    /// <summary>
    /// This Class can do all the conversions between Json and Core Models of Almetia Objects.
    /// </summary>
    public static partial class AlmetiaObjectConverter
    {
        /// <summary>
        /// Maps one JSON-model object to its core-model counterpart, choosing the core type from
        /// the runtime type of jsonObj. The almetiaObjectId argument becomes ObjectId for most
        /// kinds; lines and points read jsonObj.AlmetiaObjectId instead, and transforms get no id
        /// here. Any other kind throws AlmetiaObjectJsonConverterException.
        /// </summary>
        private static IAlmetiaObjectCore ConvertJsonObjectToCore(
            Serialization.Json.Model.IAlmetiaObject jsonObj,
            Guid almetiaObjectId,
            SourceProperties coreSourceProperties)
        {
            // Has no initial value: every case below assigns it or the default throws, so the
            // compiler's definite-assignment check flags any new case that forgets to set it
            // before the helpers at the end read it.
            IAlmetiaObjectCore almetiaObject;

            // Cases are tried top to bottom and the first type pattern that matches wins. If one
            // JSON type derives from another, its case must stay above the base type's case, or
            // derived objects are mapped as the base kind and lose their extra fields.
            switch (jsonObj)
            {
                case Sheet sheet:
                    // The Sheet, ViewAsset, GeneratedStaticAsset and StaticAsset cases repeat one
                    // sequence: id, converted children, MIME string, name, size and representation
                    // stubs. ViewAsset adds Scale, and GeneratedStaticAsset adds its generation
                    // fields.
                    var coreSheet = new SheetCore { ObjectId = almetiaObjectId };
                    // Each child goes through Convert before the sheet is returned. A null
                    // AlmetiaObjects leaves ContainedAlmetiaObjects null rather than an empty
                    // list, because the first ?. short-circuits the whole chain; an empty array
                    // gives an empty list.
                    coreSheet.ContainedAlmetiaObjects =
                        sheet.AlmetiaObjects?.Select(o => Convert(o))?.ToList();
                    // ImageType is nullable. Without a value the core MimeType stays null;
                    // otherwise MimeExtensions.ToMimeString turns the value into a MIME string.
                    coreSheet.MimeType = sheet.ImageType.HasValue
                        ? MimeExtensions.ToMimeString(sheet.ImageType.Value)
                        : null;
                    coreSheet.Name = sheet.Name;
                    coreSheet.Height = sheet.Height;
                    coreSheet.Width = sheet.Width;
                    // Only RepresentationId, MimeType and Tags are carried into each new
                    // Representation, and a null Representations gives null rather than an empty
                    // array.
                    coreSheet.PropertyBlobRepresentations = sheet.Representations?.Select(
                        r => new Representation
                        {
                            RepresentationId = r.RepresentationId,
                            MimeType = r.MimeType,
                            Tags = r.Tags,
                        })?.ToArray();
                    almetiaObject = coreSheet;
                    break;
                case ViewAsset view:
                    var coreView = new ViewAssetCore { ObjectId = almetiaObjectId };
                    coreView.ContainedAlmetiaObjects =
                        view.AlmetiaObjects?.Select(o => Convert(o))?.ToList();
                    coreView.MimeType = view.ImageType.HasValue
                        ? MimeExtensions.ToMimeString(view.ImageType.Value)
                        : null;
                    coreView.Name = view.Name;
                    coreView.Height = view.Height;
                    coreView.Width = view.Width;
                    // Scale is the one field this case adds to the shared asset mapping.
                    coreView.Scale = view.Scale;
                    coreView.PropertyBlobRepresentations = view.Representations?.Select(
                        r => new Representation
                        {
                            RepresentationId = r.RepresentationId,
                            MimeType = r.MimeType,
                            Tags = r.Tags,
                        })?.ToArray();
                    almetiaObject = coreView;
                    break;
                case GeneratedStaticAsset generatedStaticAsset:
                    var coreGeneratedStaticAsset = new GeneratedStaticAssetCore
                    {
                        ObjectId = almetiaObjectId,
                    };
                    coreGeneratedStaticAsset.ContainedAlmetiaObjects =
                        generatedStaticAsset.AlmetiaObjects?.Select(o => Convert(o))?.ToList();
                    coreGeneratedStaticAsset.MimeType =
                        generatedStaticAsset.ImageType.HasValue
                            ? MimeExtensions.ToMimeString(generatedStaticAsset.ImageType.Value)
                            : null;
                    coreGeneratedStaticAsset.Name = generatedStaticAsset.Name;
                    coreGeneratedStaticAsset.Height = generatedStaticAsset.Height;
                    coreGeneratedStaticAsset.Width = generatedStaticAsset.Width;
                    // This chain has no ?. before ToArray, but the ?. after Representations
                    // already short-circuits the entire expression, so a null Representations
                    // still yields null.
                    coreGeneratedStaticAsset.PropertyBlobRepresentations =
                        generatedStaticAsset.Representations?.Select(
                            r => new Representation
                            {
                                RepresentationId = r.RepresentationId,
                                MimeType = r.MimeType,
                                Tags = r.Tags,
                            }).ToArray();
                    // The six generation fields are assigned straight across with no conversion,
                    // unlike the children and representations above.
                    coreGeneratedStaticAsset.GeneratingService =
                        generatedStaticAsset.GeneratingService;
                    coreGeneratedStaticAsset.GeneratingInputObjects =
                        generatedStaticAsset.GeneratingInputObjects;
                    coreGeneratedStaticAsset.GeneratingInputProperties =
                        generatedStaticAsset.GeneratingInputProperties;
                    coreGeneratedStaticAsset.GeneratedOutputProperties =
                        generatedStaticAsset.GeneratedOutputProperties;
                    coreGeneratedStaticAsset.SourceReferenceObject =
                        generatedStaticAsset.SourceReferenceObject;
                    coreGeneratedStaticAsset.GeneratingChangesetId =
                        generatedStaticAsset.GeneratingChangesetId;
                    almetiaObject = coreGeneratedStaticAsset;
                    break;
                // Gets no generation fields. If a GeneratedStaticAsset is also a StaticAsset by
                // inheritance, the earlier case has already taken it.
                case StaticAsset staticAsset:
                    var coreStaticAsset = new StaticAssetCore { ObjectId = almetiaObjectId };
                    coreStaticAsset.ContainedAlmetiaObjects =
                        staticAsset.AlmetiaObjects?.Select(o => Convert(o))?.ToList();
                    coreStaticAsset.MimeType = staticAsset.ImageType.HasValue
                        ? MimeExtensions.ToMimeString(staticAsset.ImageType.Value)
                        : null;
                    coreStaticAsset.Name = staticAsset.Name;
                    coreStaticAsset.Height = staticAsset.Height;
                    coreStaticAsset.Width = staticAsset.Width;
                    coreStaticAsset.PropertyBlobRepresentations =
                        staticAsset.Representations?.Select(
                            r => new Representation
                            {
                                RepresentationId = r.RepresentationId,
                                MimeType = r.MimeType,
                                Tags = r.Tags,
                            }).ToArray();
                    almetiaObject = coreStaticAsset;
                    break;
                case SheetSet sheetSet:
                    // Sheet sets and 3D model assets carry only id, name and converted children in
                    // this switch; no size, MIME type or representations are set for these two
                    // kinds.
                    var coreSheetSet = new SheetSetCore
                    {
                        ObjectId = almetiaObjectId,
                        ContainedAlmetiaObjects =
                            sheetSet.AlmetiaObjects?.Select(o => Convert(o))?.ToList(),
                        Name = sheetSet.Name,
                    };
                    almetiaObject = coreSheetSet;
                    break;
                case ThreeDModelDynamicAsset threeDModelDynamicAsset:
                    var coreThreeDModelDynamicAsset = new ThreeDModelDynamicAssetCore
                    {
                        ObjectId = almetiaObjectId,
                        ContainedAlmetiaObjects =
                            threeDModelDynamicAsset.AlmetiaObjects?.Select(o => Convert(o))?.ToList(),
                        Name = threeDModelDynamicAsset.Name,
                    };
                    almetiaObject = coreThreeDModelDynamicAsset;
                    break;
                case AssetInstance assetInstance:
                    // Asset and Transform are converted only when present, so a missing one stays
                    // null instead of reaching Convert. The transform result is cast with as, so
                    // if Convert returns anything other than a core Transform, the property
                    // becomes null without an exception.
                    var coreAlmetiaAssetInstance = new AlmetiaAssetInstanceCore
                    {
                        ObjectId = almetiaObjectId,
                        Asset = assetInstance.Asset != null
                            ? Convert(assetInstance.Asset)
                            : null,
                        Transform = assetInstance.Transform != null
                            ? Convert(assetInstance.Transform) as AlmetiaTransformCore
                            : null,
                    };
                    coreAlmetiaAssetInstance.Plane = assetInstance.Plane;
                    coreAlmetiaAssetInstance.Name = assetInstance.Name;
                    // The JSON ParentObjectId becomes the core ContainerId here and in every other
                    // case below that sets a container. Deleted objects are the exception: they
                    // keep it as ParentObjectId.
                    coreAlmetiaAssetInstance.ContainerId = assetInstance.ParentObjectId;
                    coreAlmetiaAssetInstance.Order = assetInstance.Order;
                    coreAlmetiaAssetInstance.Width = assetInstance.Width;
                    coreAlmetiaAssetInstance.Height = assetInstance.Height;
                    // Each style goes through StyleComponentConverter.Convert, passed as a method
                    // group. A null Styles stays null; otherwise the result is a new array.
                    coreAlmetiaAssetInstance.Styles =
                        assetInstance.Styles?.Select(StyleComponentConverter.Convert)?.ToArray();

                    almetiaObject = coreAlmetiaAssetInstance;
                    break;
                case Sketch sketch:
                    // Sketches keep only their id, name and converted children in this switch.
                    var coreSketch =
                        new SketchCore { ObjectId = almetiaObjectId, Name = sketch.Name };
                    coreSketch.ContainedAlmetiaObjects =
                        sketch.AlmetiaObjects?.Select(o => Convert(o))?.ToList();
                    almetiaObject = coreSketch;
                    break;
                case Board board:
                    var coreBoard = new BoardCore();
                    // A missing dimensionality stays null; otherwise the JSON value is cast to
                    // BoardDimensionality. If the JSON side is a different enum, the cast keeps
                    // the underlying number, so members must share values across both enums.
                    coreBoard.Dimensionality = board.Dimensionality == null
                        ? (BoardDimensionality?)null
                        : (BoardDimensionality?)board.Dimensionality;
                    coreBoard.ObjectId = almetiaObjectId;
                    coreBoard.Name = board.Name;

                    coreBoard.ContainedAlmetiaObjects =
                        board.AlmetiaObjects?.Select(o => Convert(o))?.ToList();
                    almetiaObject = coreBoard;
                    break;
                case Frame frame:
                    var coreFrame =
                        new FrameCore { ObjectId = almetiaObjectId, Name = frame.Name };
                    // Frames store their children in AlmetiaObjects, not ContainedAlmetiaObjects
                    // as the asset kinds do.
                    coreFrame.AlmetiaObjects =
                        frame.AlmetiaObjects?.Select(o => Convert(o))?.ToList();
                    // Frames get size, plane and container here. No Order or Styles are set in
                    // this case, unlike text objects and asset instances.
                    coreFrame.Width = frame.Width;
                    coreFrame.Height = frame.Height;
                    coreFrame.Plane = frame.Plane;
                    coreFrame.ContainerId = frame.ParentObjectId;
                    almetiaObject = coreFrame;
                    break;
                case AlmetiaView view:
                    // A view keeps its gallery position, snapshot and container; no name or
                    // children are set for it in this switch.
                    almetiaObject = new AlmetiaViewCore
                    {
                        ObjectId = almetiaObjectId,
                        GalleryOrder = view.GalleryOrder,
                        ContainerId = view.ParentObjectId,
                        Snapshot = view.Snapshot,
                    };

                    break;
                case Viewport viewport:
                    // Bounds and Scale are passed through unchanged.
                    almetiaObject = new ViewportCore
                    {
                        ObjectId = almetiaObjectId,
                        ContainerId = viewport.ParentObjectId,
                        Name = viewport.Name,
                        Scale = viewport.Scale,
                        Bounds = viewport.Bounds,
                    };
                    break;
                case ViewAnnotationSymbol viewAnnotationSymbol:
                    // Annotation symbols get only their id and container in this switch.
                    almetiaObject = new ViewAnnotationSymbolCore
                    {
                        ObjectId = almetiaObjectId,
                        ContainerId = viewAnnotationSymbol.ParentObjectId,
                    };
                    break;
                case TextObject textObject:
                    // Styles are converted the same way as for asset instances. Content, Width,
                    // Plane and Order are copied without conversion.
                    var coreTextObject = new TextObjectCore
                    {
                        ObjectId = almetiaObjectId,
                        Content = textObject.Content,
                        Width = textObject.Width,
                        Plane = textObject.Plane,
                        Order = textObject.Order,
                        Styles = textObject.Styles?.Select(StyleComponentConverter.Convert)?.ToArray(),
                        ContainerId = textObject.ParentObjectId
                    };
                    almetiaObject = coreTextObject;
                    break;
                case EcsObject ecsObject:
                    // Contents is assigned directly, with no conversion in this switch.
                    almetiaObject = new EcsObjectCore
                    {
                        ObjectId = almetiaObjectId,
                        Contents = ecsObject.Contents,
                        ContainerId = ecsObject.ParentObjectId,
                    };
                    break;
                // A line without its own AlmetiaObjectId becomes an ExternalLine keyed by the
                // JSON ExternalId, falling back to an empty string when that is null. Its source
                // system comes from coreSourceProperties, or the default value when those are
                // absent. A line that has an id becomes a LineCore using that id, and the
                // almetiaObjectId argument is ignored in both branches.
                case Line line:
                    // The (Guid) unwrap cannot fail, because the null case takes the ExternalLine
                    // branch. Both endpoints are converted through Convert and cast to the core
                    // Point type, so an endpoint that converts to some other type throws
                    // InvalidCastException. Unlike points, the external key comes from the JSON
                    // ExternalId and not from coreSourceProperties.SourceId.
                    almetiaObject = jsonObj.AlmetiaObjectId == null
                        ? new ExternalLine(
                            line.ExternalId ?? string.Empty,
                            coreSourceProperties?.SourceSystem ?? default, null)
                        {
                            Start = (PointCore)Convert(line.Start),
                            End = (PointCore)Convert(line.End),
                            ContainerId = line.ParentObjectId,
                        }
                        : new LineCore
                        {
                            ObjectId = (Guid)jsonObj.AlmetiaObjectId,
                            Start = (PointCore)Convert(line.Start),
                            End = (PointCore)Convert(line.End),
                            ContainerId = line.ParentObjectId,
                        };
                    break;
                // Points pick one of three core types. With their own id they become
                // AlmetiaPoint. Without an id and with no source id or system they become a plain
                // Point. Otherwise they become an ExternalPoint built from the source properties.
                case Point point:
                    // Typed as the core Point so each branch can assign a different subtype. Every
                    // branch copies X, Y, Z, Unit and ContainerId the same way, and none uses the
                    // almetiaObjectId argument.
                    PointCore pointCore;

                    if (jsonObj.AlmetiaObjectId == null)
                    {
                        // Both checks use ?., so a null coreSourceProperties counts as having
                        // neither value. Example: SourceId set and SourceSystem null fails this
                        // test, and the point becomes an ExternalPoint whose system is the default
                        // value.
                        if (coreSourceProperties?.SourceId == null
                            && coreSourceProperties?.SourceSystem == null)
                        {
                            // No ObjectId is assigned to a plain point inside this switch.
                            pointCore = new PointCore();

                            // we have to copy it constructing a non-abstract class
                            pointCore.X = point.X;
                            pointCore.Y = point.Y;
                            pointCore.Z = point.Z;
                            // If both unit types are enums, this cast keeps the underlying number,
                            // so the JSON and core units must use matching values; the polyline
                            // and mesh cases depend on the same match.
                            pointCore.Unit = (Unit)point.Unit;
                            pointCore.ContainerId = point.ParentObjectId;
                        }
                        else
                        {
                            // coreSourceProperties cannot be null here, because reaching this
                            // branch means at least one of its two values was non-null. A missing
                            // SourceId falls back to an empty string, and a missing SourceSystem
                            // to the default value.
                            pointCore = new ExternalPoint(
                                coreSourceProperties.SourceId ?? string.Empty,
                                coreSourceProperties.SourceSystem ?? default,
                                null);

                            // we have to copy it constructing a non-abstract class
                            pointCore.X = point.X;
                            pointCore.Y = point.Y;
                            pointCore.Z = point.Z;
                            pointCore.Unit = (Unit)point.Unit;
                            pointCore.ContainerId = point.ParentObjectId;
                        }
                    }
                    else
                    {
                        // The point's own id wins over the almetiaObjectId argument.
                        pointCore = new AlmetiaPointCore
                        {
                            ObjectId = (Guid)jsonObj.AlmetiaObjectId,

                            // we have to copy it constructing a non abstract class
                            X = point.X,
                            Y = point.Y,
                            Z = point.Z,
                            Unit = (Unit)point.Unit,
                            ContainerId = point.ParentObjectId,
                        };
                    }

                    // Only one of the three branches has run, so pointCore is always assigned by
                    // this point.
                    almetiaObject = pointCore;
                    break;
                case SketchLine sketchLine:
                    // The four sketch cases copy user points, sketch transform, plane, geometry
                    // and order straight across, then convert styles and set the container.
                    // SketchRectangle also carries Length and Width.
                    var coreSketchLine = new SketchLineCore
                    {
                        ObjectId = almetiaObjectId,
                        UserPoints = sketchLine.UserPoints,
                        SketchTransform = sketchLine.SketchTransform,
                        Plane = sketchLine.Plane,
                        Geometry = sketchLine.Geometry,
                        Order = sketchLine.Order,
                    };
                    // A null Styles stays null; otherwise each style becomes a core style in a new
                    // array.
                    coreSketchLine.Styles = sketchLine.Styles?.Select(StyleComponentConverter.Convert)?.ToArray();
                    coreSketchLine.ContainerId = sketchLine.ParentObjectId;
                    almetiaObject = coreSketchLine;
                    break;
                case SketchFreehand sketchFreehand:
                    var coreSketchFreehand = new SketchFreehandCore
                    {
                        ObjectId = almetiaObjectId,
                        UserPoints = sketchFreehand.UserPoints,
                        SketchTransform = sketchFreehand.SketchTransform,
                        Plane = sketchFreehand.Plane,
                        Geometry = sketchFreehand.Geometry,
                        Order = sketchFreehand.Order,
                    };
                    coreSketchFreehand.Styles =
                        sketchFreehand.Styles?.Select(StyleComponentConverter.Convert)?.ToArray();
                    // ContainerId is set after the initializer, as in the other sketch cases; the
                    // order has no effect on the result.
                    coreSketchFreehand.ContainerId = sketchFreehand.ParentObjectId;
                    almetiaObject = coreSketchFreehand;
                    break;
                case SketchRectangle sketchRectangle:
                    var coreSketchRectangle = new SketchRectangleCore
                    {
                        ObjectId = almetiaObjectId,
                        UserPoints = sketchRectangle.UserPoints,
                        SketchTransform = sketchRectangle.SketchTransform,
                        Plane = sketchRectangle.Plane,
                        Length = sketchRectangle.Length,
                        Width = sketchRectangle.Width,
                        Geometry = sketchRectangle.Geometry,
                        Order = sketchRectangle.Order,
                    };
                    coreSketchRectangle.Styles =
                        sketchRectangle.Styles?.Select(StyleComponentConverter.Convert)?.ToArray();
                    // Length and Width are passed through as given, with no check that they agree
                    // with Geometry or UserPoints.
                    coreSketchRectangle.ContainerId = sketchRectangle.ParentObjectId;
                    almetiaObject = coreSketchRectangle;
                    break;
                case SketchPolyline sketchPolyline:
                    var coreSketchPolyline = new SketchPolylineCore
                    {
                        ObjectId = almetiaObjectId,
                        UserPoints = sketchPolyline.UserPoints,
                        SketchTransform = sketchPolyline.SketchTransform,
                        Plane = sketchPolyline.Plane,
                        Geometry = sketchPolyline.Geometry,
                        Order = sketchPolyline.Order,
                    };
                    coreSketchPolyline.Styles =
                        sketchPolyline.Styles?.Select(StyleComponentConverter.Convert)?.ToArray();
                    // Same style and container handling as the other three sketch kinds.
                    coreSketchPolyline.ContainerId = sketchPolyline.ParentObjectId;
                    almetiaObject = coreSketchPolyline;
                    break;
                case PolyLine polyLine:
                    // Each polyline point goes through Convert and is cast to the core Point type,
                    // so an element that converts to another type throws InvalidCastException. A
                    // null Points list stays null.
                    var corePolyLine = new PolyLineCore { ObjectId = almetiaObjectId };

                    // we have to copy it constructing a non abstract class
                    corePolyLine.Points = polyLine.Points?.Select(p => (PointCore)Convert(p))?.ToArray();
                    // One Unit applies to the whole polyline, separate from any unit carried by
                    // the converted points.
                    corePolyLine.Unit = (Unit)polyLine.Unit;
                    corePolyLine.ContainerId = polyLine.ParentObjectId;
                    almetiaObject = corePolyLine;
                    break;
                case AlmetiaMesh mesh:
                    // Vertex, face, color and texture-coordinate data are assigned as given, with
                    // no per-element conversion; only Unit is cast.
                    var coreMesh = new MeshCore
                    {
                        ObjectId = almetiaObjectId,
                        Vertices = mesh.Vertices,
                        Faces = mesh.Faces,
                        Colors = mesh.Colors,
                        TextureCoords = mesh.TextureCoords,
                        Unit = (Unit)mesh.Unit,
                    };

                    // BaseColor is rebuilt only when present, and the JSON Map field becomes MapId
                    // on the core side.
                    coreMesh.BaseColor = mesh.BaseColor == null
                        ? null
                        : new BaseColor
                        {
                            Color = mesh.BaseColor.Color,
                            ColorSpace = mesh.BaseColor.ColorSpace,
                            MapId = mesh.BaseColor.Map,
                        };
                    coreMesh.Opacity = mesh.Opacity;

                    coreMesh.ContainerId = mesh.ParentObjectId;
                    almetiaObject = coreMesh;

                    break;

                case AlmetiaComment comment:
                    // The target is converted through Convert with no null check in this case.
                    // TargetTransformationMatrix and Mentions are copied into new arrays with
                    // ToArray, and each stays null when absent. Status is mapped by
                    // CommentStatusConverter.ToCore.
                    almetiaObject = new AlmetiaCommentCore
                    {
                        ObjectId = almetiaObjectId,
                        Content = comment.Content,
                        Target = Convert(comment.Target),
                        ContentEditedBy = comment.ContentEditedBy,
                        ContentEditedTimestamp = comment.ContentEditedTimestamp,
                        TargetTransformationMatrix = comment.TargetTransformationMatrix?.ToArray(),
                        ContainerId = comment.ParentObjectId,
                        Mentions = comment.Mentions?.ToArray(),
                        Status = CommentStatusConverter.ToCore(comment.Status)
                    };
                    break;

                case AlmetiaDeletedObject s:
                    // Deleted objects keep ParentObjectId under the same name instead of mapping
                    // it to ContainerId, and they record the type of the object that was deleted.
                    almetiaObject = new AlmetiaDeletedObjectCore { ObjectId = almetiaObjectId, ParentObjectId = s.ParentObjectId, DeletedAlmetiaObjectType = s.DeletedAlmetiaObjectType };

                    break;

                case AlmetiaReference _:
                    // The discard pattern matches the type without binding a variable, because no
                    // JSON field is read here; only the id is set.
                    almetiaObject = new AlmetiaReferenceCore { ObjectId = almetiaObjectId };
                    break;

                case AlmetiaTransform s:
                    // Only TransformMatrix is carried over.
                    almetiaObject = new AlmetiaTransformCore { TransformMatrix = s.TransformMatrix };
                    break;

                // Any JSON type without a case above ends here, so a new JSON model type fails at
                // runtime until it gets its own case.
                default:
                    throw new AlmetiaObjectJsonConverterException(
                        $"Cannot convert from {jsonObj.GetType()} to IAlmetiaObject.");
            }

            // These helpers run in this order for every object the switch built, each reading
            // jsonObj and writing into the new core object. They cannot move above the switch,
            // because almetiaObject is only assigned inside it. Only the second helper receives
            // coreSourceProperties.
            ConvertJsonContainedProperties(jsonObj, almetiaObject);
            ConvertJsonAlmetiaObjectProperties(jsonObj, almetiaObject, coreSourceProperties);
            ConvertJsonRepresentations(jsonObj, almetiaObject);
            // The id map and changeset id are passed as null for every object.
            ConvertJsonViewObjects(jsonObj, almetiaObject, null, null);

            // The helpers get almetiaObject by value, not by ref, so they can change it in place
            // but cannot replace it; the object returned is the one built in the switch.
            return almetiaObject;
        }
    }
}
