/*
 * Turns one json-model object into its core-model counterpart. The switch picks a case by the
 * object's runtime type, builds a new core object, copies its fields and passes nested objects
 * back through Convert: container children, an asset instance's asset and transform, line and
 * polyline points, and a comment's target. Most cases take their ObjectId from almetiaObjectId,
 * but lines and points take it from the json object's own AlmetiaObjectId when it has one, and the
 * transform case sets none. After the switch, four helper calls finish the object in a fixed order
 * before it is returned. A type with no case throws AlmetiaObjectJsonConverterException.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry2;
using Almetia.Core.Model.Math;
using Almetia.Core.Serialization.Json.Model.Assets;
using Geometry = Almetia.Core.Serialization.Json.Model.Geometry;
using System;
using System.Linq;

namespace Almetia.Core.Serialization.Json.Converter
{
    using Model = Almetia.Core.Model;

    public static partial class AlmetiaObjectConverter
    {
        /// <summary>
        ///     Converts the json object to the core object.
        /// </summary>
        /// <param name="jsonObj">The json object to convert from to core.</param>
        /// <param name="almetiaObjectId">
        ///     The <see cref="IAlmetiaObject.ObjectId" /> for the core object, should be the
        ///     <see cref="IAlmetiaObject.ObjectId" /> of the json object if there is one.
        /// </param>
        /// <param name="coreSourceProperties">
        ///     The <see cref="SourceProperties" /> that will be set on the core object after it is
        ///     converted.
        /// </param>
        private static IAlmetiaObject ConvertJsonObjectToCore(Serialization.Json.Model.IAlmetiaObject jsonObj, Guid almetiaObjectId,
            SourceProperties coreSourceProperties)
        {
            // Not initialised here: every case assigns it and the default case throws, so the
            // compiler can prove it is set before the calls after the switch.
            IAlmetiaObject converted;

            // Cases are tried from top to bottom and the first matching type pattern wins, so a
            // case for a derived json type has to stay above any case for its base type. A null
            // jsonObj matches no type pattern and ends up in the default case.
            switch (jsonObj)
            {
                // ImageType becomes a MIME string through ToMimeString only when it is not null.
                // Each json representation becomes a new core Representation with the same id,
                // MIME type and tags, collected into an array. ToList materialises the children at
                // once, so they are all converted before the post-switch steps run on this sheet.
                case Serialization.Json.Model.Assets.Sheet sheet:
                    // Child objects are converted recursively. A null AlmetiaObjects list stays
                    // null rather than becoming empty; the same holds for representations and for
                    // the other containers below.
                    converted = new Model.Assets.Sheet
                    {
                        ObjectId = almetiaObjectId,
                        ContainedAlmetiaObjects = sheet.AlmetiaObjects?.Select(o => Convert(o)).ToList(),
                        MimeType = sheet.ImageType?.ToMimeString(),
                        Name = sheet.Name,
                        Height = sheet.Height,
                        Width = sheet.Width,
                        PropertyBlobRepresentations = sheet.Representations?.Select(r => new Model.Representation
                                {RepresentationId = r.RepresentationId, MimeType = r.MimeType, Tags = r.Tags})
                            .ToArray()
                    };
                    break;

                // Same mapping as a sheet, plus Scale.
                case Serialization.Json.Model.Assets.ViewAsset viewAsset:
                    converted = new Model.Assets.ViewAsset
                    {
                        ObjectId = almetiaObjectId,
                        ContainedAlmetiaObjects = viewAsset.AlmetiaObjects?.Select(o => Convert(o)).ToList(),
                        MimeType = viewAsset.ImageType?.ToMimeString(),
                        Name = viewAsset.Name,
                        Height = viewAsset.Height,
                        Width = viewAsset.Width,
                        Scale = viewAsset.Scale,
                        PropertyBlobRepresentations = viewAsset.Representations?.Select(r =>
                                new Model.Representation
                                    {RepresentationId = r.RepresentationId, MimeType = r.MimeType, Tags = r.Tags})
                            .ToArray()
                    };
                    break;

                // Same base fields as StaticAsset, plus the generating metadata: service, input
                // objects and properties, output properties, source reference and changeset id.
                // These are assigned straight across without any conversion.
                case Serialization.Json.Model.Assets.GeneratedStaticAsset generatedAsset:
                    converted = new Model.Assets.GeneratedStaticAsset
                    {
                        ObjectId = almetiaObjectId,
                        ContainedAlmetiaObjects = generatedAsset.AlmetiaObjects?.Select(o => Convert(o)).ToList(),
                        MimeType = generatedAsset.ImageType?.ToMimeString(),
                        Name = generatedAsset.Name,
                        Height = generatedAsset.Height,
                        Width = generatedAsset.Width,
                        PropertyBlobRepresentations = generatedAsset.Representations?.Select(r =>
                                new Model.Representation
                                    {RepresentationId = r.RepresentationId, MimeType = r.MimeType, Tags = r.Tags})
                            .ToArray(),
                        GeneratingService = generatedAsset.GeneratingService,
                        GeneratingInputObjects = generatedAsset.GeneratingInputObjects,
                        GeneratingInputProperties = generatedAsset.GeneratingInputProperties,
                        GeneratedOutputProperties = generatedAsset.GeneratedOutputProperties,
                        SourceReferenceObject = generatedAsset.SourceReferenceObject,
                        GeneratingChangesetId = generatedAsset.GeneratingChangesetId
                    };
                    break;

                // Shares the sheet field set: id, children, MIME type, name, size and
                // representations.
                case Serialization.Json.Model.Assets.StaticAsset staticAsset:
                    converted = new Model.Assets.StaticAsset
                    {
                        ObjectId = almetiaObjectId,
                        ContainedAlmetiaObjects = staticAsset.AlmetiaObjects?.Select(o => Convert(o)).ToList(),
                        MimeType = staticAsset.ImageType?.ToMimeString(),
                        Name = staticAsset.Name,
                        Height = staticAsset.Height,
                        Width = staticAsset.Width,
                        PropertyBlobRepresentations = staticAsset.Representations?.Select(r =>
                                new Model.Representation
                                    {RepresentationId = r.RepresentationId, MimeType = r.MimeType, Tags = r.Tags})
                            .ToArray()
                    };
                    break;

                // A sheet set carries only id, children and name. No MIME type, size or
                // representations are set in this case.
                case Serialization.Json.Model.Assets.SheetSet sheetSet:
                    converted = new Model.Assets.SheetSet
                    {
                        ObjectId = almetiaObjectId,
                        ContainedAlmetiaObjects = sheetSet.AlmetiaObjects?.Select(o => Convert(o)).ToList(),
                        Name = sheetSet.Name
                    };
                    break;

                // Mapped like a sheet set: id, recursively converted children and name only.
                case Serialization.Json.Model.Assets.ThreeDModelDynamicAsset modelDynamicAsset:
                    converted = new Model.Assets.ThreeDModelDynamicAsset
                    {
                        ObjectId = almetiaObjectId,
                        ContainedAlmetiaObjects = modelDynamicAsset.AlmetiaObjects?.Select(o => Convert(o)).ToList(),
                        Name = modelDynamicAsset.Name
                    };
                    break;

                // The Transform result is cast with 'as', so a Convert result that is not a core
                // Transform yields null rather than an InvalidCastException. ParentObjectId is
                // stored as ContainerId, as in most cases below. Each style goes through
                // StyleComponentConverter.Convert, and null Styles stays null.
                case Serialization.Json.Model.Assets.AssetInstance assetInstance:
                    // The json AssetInstance becomes AlmetiaAssetInstance. Asset and Transform
                    // are converted recursively only when present, so a missing asset or transform
                    // stays null instead of failing.
                    converted = new Model.Assets.AlmetiaAssetInstance
                    {
                        ObjectId = almetiaObjectId,
                        Asset = assetInstance.Asset != null ? Convert(assetInstance.Asset) : null,
                        Transform = assetInstance.Transform != null
                            ? Convert(assetInstance.Transform) as Almetia.Core.Model.Math.Transform
                            : null,
                        Plane = assetInstance.Plane,
                        Name = assetInstance.Name,
                        ContainerId = assetInstance.ParentObjectId,
                        Order = assetInstance.Order,
                        Width = assetInstance.Width,
                        Height = assetInstance.Height,
                        Styles = assetInstance.Styles?.Select(StyleComponentConverter.Convert).ToArray()
                    };
                    break;

                // Unlike the other container cases, a sketch gets no ContainerId here, only id,
                // name and children.
                case Serialization.Json.Model.Assets.Sketch sketch:
                    converted = new Model.Assets.Sketch
                    {
                        ObjectId = almetiaObjectId,
                        Name = sketch.Name,
                        ContainedAlmetiaObjects = sketch.AlmetiaObjects?.Select(o => Convert(o)).ToList()
                    };
                    break;

                // If the json Dimensionality is an enum, the explicit cast to BoardDimensionality?
                // maps by underlying numeric value, not by name, so both enums must keep matching
                // values for each member. A null value, where the json type allows one, stays
                // null.
                case Serialization.Json.Model.Board board:
                    converted = new Model.Board
                    {
                        Dimensionality = (BoardDimensionality?) board.Dimensionality,
                        ObjectId = almetiaObjectId,
                        Name = board.Name,
                        ContainedAlmetiaObjects = board.AlmetiaObjects?.Select(o => Convert(o)).ToList()
                    };
                    break;

                // A frame stores its converted children in AlmetiaObjects, not in
                // ContainedAlmetiaObjects as the asset cases do. It also keeps Width, Height and
                // Plane, and stores ParentObjectId as ContainerId.
                case Serialization.Json.Model.Frame frame:
                    converted = new Model.Frame
                    {
                        ObjectId = almetiaObjectId,
                        Name = frame.Name,
                        AlmetiaObjects = frame.AlmetiaObjects?.Select(o => Convert(o)).ToList(),
                        Width = frame.Width,
                        Height = frame.Height,
                        Plane = frame.Plane,
                        ContainerId = frame.ParentObjectId
                    };
                    break;

                // The json View becomes AlmetiaView. Only gallery order, container and Snapshot
                // are copied; no name is set.
                case Serialization.Json.Model.View viewAnnotation:
                    converted = new AlmetiaView
                    {
                        ObjectId = almetiaObjectId,
                        GalleryOrder = viewAnnotation.GalleryOrder,
                        ContainerId = viewAnnotation.ParentObjectId,
                        Snapshot = viewAnnotation.Snapshot
                    };
                    break;

                // Bounds and Scale are assigned directly, and the viewport has no children to
                // convert.
                case Serialization.Json.Model.Viewport viewport:
                    converted = new Model.Viewport
                    {
                        ObjectId = almetiaObjectId,
                        ContainerId = viewport.ParentObjectId,
                        Name = viewport.Name,
                        Scale = viewport.Scale,
                        Bounds = viewport.Bounds
                    };
                    break;

                // Only the id and the container are carried over for an annotation symbol.
                case Serialization.Json.Model.ViewAnnotationSymbol viewAnnotationSymbol:
                    converted = new Model.ViewAnnotationSymbol
                    {
                        ObjectId = almetiaObjectId, ContainerId = viewAnnotationSymbol.ParentObjectId
                    };
                    break;

                // Contents passes through unchanged, so the core object holds whatever the json
                // payload held.
                case Serialization.Json.Model.EcsObject ecsObject:
                    converted = new Model.EcsObject
                    {
                        ObjectId = almetiaObjectId, Contents = ecsObject.Contents, ContainerId = ecsObject.ParentObjectId
                    };
                    break;

                // Text objects copy Width but not Height. Plane and Order pass through, and styles
                // are converted one by one.
                case Serialization.Json.Model.TextObject textObject:
                    converted = new Model.TextObject
                    {
                        ObjectId = almetiaObjectId,
                        Content = textObject.Content,
                        Width = textObject.Width,
                        Plane = textObject.Plane,
                        Order = textObject.Order,
                        Styles = textObject.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        ContainerId = textObject.ParentObjectId
                    };
                    break;

                // Both branches send Start and End through Convert and then use a direct cast, so
                // a result that is not a core Point throws InvalidCastException. Only the branch
                // chosen by the null test runs, so each endpoint is converted once.
                case Geometry.Line line:
                    // A line without a json AlmetiaObjectId becomes an ExternalLine keyed by its
                    // own ExternalId, or an empty string when that is null. The source id from
                    // coreSourceProperties is not used here, unlike points. The almetiaObjectId
                    // parameter is ignored for lines.
                    converted = jsonObj.AlmetiaObjectId == null
                        ? new ExternalLine(line.ExternalId ?? String.Empty,
                            coreSourceProperties?.SourceSystem ?? default)
                        {
                            Start = (Model.Geometry.Point) Convert(line.Start),
                            End = (Model.Geometry.Point) Convert(line.End),
                            ContainerId = line.ParentObjectId
                        }
                        : (IAlmetiaObject) new AlmetiaLine
                        {
                            // Safe to read Value here because this branch is taken only when
                            // AlmetiaObjectId is not null.
                            ObjectId = jsonObj.AlmetiaObjectId.Value,
                            Start = (Model.Geometry.Point) Convert(line.Start),
                            End = (Model.Geometry.Point) Convert(line.End),
                            ContainerId = line.ParentObjectId
                        };
                    break;

                // Worked case: with no json id and coreSourceProperties holding SourceId "p-7" and
                // no SourceSystem, the result is ExternalPoint("p-7", default). With
                // coreSourceProperties null, both null-conditional reads give null, so a plain
                // Point results. Inside the ExternalPoint branch, coreSourceProperties is read
                // without ?. because the condition has already shown it is not null.
                case Geometry.Point point:
                    // Three outcomes: a json id gives a AlmetiaPoint with that id; no id but a
                    // source id or source system gives an ExternalPoint; neither gives a plain
                    // Point. The almetiaObjectId parameter is not used for points.
                    converted = jsonObj.AlmetiaObjectId == null
                        ? coreSourceProperties?.SourceId != null || coreSourceProperties?.SourceSystem != null
                            ? new ExternalPoint(coreSourceProperties.SourceId ?? String.Empty, coreSourceProperties.SourceSystem ?? default)
                            {
                                X = point.X,
                                Y = point.Y,
                                Z = point.Z,
                                Unit = (Unit) point.Unit,
                                ContainerId = point.ParentObjectId
                            }
                            : new Model.Geometry.Point
                            {
                                X = point.X,
                                Y = point.Y,
                                Z = point.Z,
                                Unit = (Unit) point.Unit,
                                ContainerId = point.ParentObjectId
                            }
                        : new AlmetiaPoint
                        {
                            ObjectId = jsonObj.AlmetiaObjectId.Value,
                            X = point.X,
                            Y = point.Y,
                            Z = point.Z,
                            Unit = (Unit) point.Unit,
                            ContainerId = point.ParentObjectId
                        };
                    // All three point shapes copy the same coordinates and container, and Unit is
                    // cast between enums by numeric value.
                    break;

                // The four sketch-shape cases share one mapping. UserPoints, SketchTransform,
                // Plane, Geometry and Order are assigned without conversion, and only Styles is
                // converted element by element, with null kept as null.
                case Serialization.Json.Model.SketchLine line:
                    converted = new SketchLine
                    {
                        ObjectId = almetiaObjectId,
                        UserPoints = line.UserPoints,
                        SketchTransform = line.SketchTransform,
                        Plane = line.Plane,
                        Geometry = line.Geometry,
                        Order = line.Order,
                        Styles = line.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        ContainerId = line.ParentObjectId
                    };
                    break;

                // Same mapping as SketchLine, producing a core SketchFreehand.
                case Serialization.Json.Model.SketchFreehand freehand:
                    converted = new SketchFreehand
                    {
                        ObjectId = almetiaObjectId,
                        UserPoints = freehand.UserPoints,
                        SketchTransform = freehand.SketchTransform,
                        Plane = freehand.Plane,
                        Geometry = freehand.Geometry,
                        Order = freehand.Order,
                        Styles = freehand.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        ContainerId = freehand.ParentObjectId
                    };
                    break;

                // Adds Length and Width to the shared sketch-shape mapping.
                case Serialization.Json.Model.SketchRectangle rectangle:
                    converted = new SketchRectangle
                    {
                        ObjectId = almetiaObjectId,
                        UserPoints = rectangle.UserPoints,
                        SketchTransform = rectangle.SketchTransform,
                        Plane = rectangle.Plane,
                        Length = rectangle.Length,
                        Width = rectangle.Width,
                        Geometry = rectangle.Geometry,
                        Order = rectangle.Order,
                        Styles = rectangle.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        ContainerId = rectangle.ParentObjectId
                    };
                    break;

                // Same mapping as SketchLine, producing a core SketchPolyline.
                case Serialization.Json.Model.SketchPolyline polyline:
                    converted = new SketchPolyline
                    {
                        ObjectId = almetiaObjectId,
                        UserPoints = polyline.UserPoints,
                        SketchTransform = polyline.SketchTransform,
                        Plane = polyline.Plane,
                        Geometry = polyline.Geometry,
                        Order = polyline.Order,
                        Styles = polyline.Styles?.Select(StyleComponentConverter.Convert).ToArray(),
                        ContainerId = polyline.ParentObjectId
                    };
                    break;

                // Each json point goes through Convert, and so through the point case above, and
                // is then cast directly to the core Point. A null Points list stays null. The
                // polyline's own Unit is cast separately and is not copied onto its points here.
                case Geometry.PolyLine polyline:
                    converted = new AlmetiaPolyLine
                    {
                        ObjectId = almetiaObjectId,
                        Points = polyline.Points?.Select(p => (Model.Geometry.Point) Convert(p)).ToArray(),
                        Unit = (Unit) polyline.Unit,
                        ContainerId = polyline.ParentObjectId
                    };
                    break;

                // The mesh buffers (vertices, faces, colors and texture coordinates) are assigned
                // directly, not rebuilt. Only BaseColor gets a new core object, with the json Map
                // stored as MapId, and a missing BaseColor stays null.
                case Geometry.Mesh mesh:
                    converted = new AlmetiaMesh
                    {
                        ObjectId = almetiaObjectId,
                        Vertices = mesh.Vertices,
                        Faces = mesh.Faces,
                        Colors = mesh.Colors,
                        TextureCoords = mesh.TextureCoords,
                        Unit = (Unit) mesh.Unit,
                        BaseColor = mesh.BaseColor == null
                            ? null
                            : new BaseColor
                            {
                                Color = mesh.BaseColor.Color,
                                ColorSpace = mesh.BaseColor.ColorSpace,
                                MapId = mesh.BaseColor.Map
                            },
                        Opacity = mesh.Opacity,
                        ContainerId = mesh.ParentObjectId
                    };
                    break;
                    
                // Target is passed to Convert to build the commented object's core form. The
                // transformation matrix and the mentions are copied into new arrays with ToArray,
                // keeping null as null. The status is mapped through
                // CommentStatusConverter.ToCore.
                case Serialization.Json.Model.Comment comment:
                    converted = new AlmetiaComment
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

                // Here ParentObjectId keeps its own name on the core object, where most other
                // cases store it as ContainerId. The deleted object's type is copied as it is.
                case Serialization.Json.Model.DeletedObject deleted:
                    converted = new AlmetiaDeletedObject
                    {
                        ObjectId = almetiaObjectId,
                        ParentObjectId = deleted.ParentObjectId,
                        DeletedAlmetiaObjectType = deleted.DeletedAlmetiaObjectType
                    };
                    break;
                    
                // The discard pattern only tests the type. No field of the json reference is read
                // in this case; only the id is set.
                case Serialization.Json.Model.Reference _:
                    converted = new AlmetiaReference
                    {
                        ObjectId = almetiaObjectId
                    };
                    break;

                // Only the matrix is copied, and almetiaObjectId is not used. This is the core
                // type that the asset-instance case expects when it casts Convert's result for its
                // Transform.
                case Serialization.Json.Model.Math.Transform transform:
                    converted = new Model.Math.Transform
                    {
                        TransformMatrix = transform.TransformMatrix
                    };
                    break;

                // Any json type without a case above ends up here, and so does a null jsonObj. For
                // null, the GetType() call in the message raises NullReferenceException before
                // this exception is built.
                default:
                    throw new AlmetiaObjectJsonConverterException(
                        $"Cannot convert from {jsonObj.GetType()} to IAlmetiaObject.");
            }


            // These four steps run for every case after the switch, so properties shared across
            // types are set here, not in each case. ConvertJsonAlmetiaObjectProperties applies
            // coreSourceProperties, so anything set in the switch that it also writes will be
            // overwritten by it.
            ConvertJsonContainedProperties(jsonObj, converted);
            ConvertJsonAlmetiaObjectProperties(jsonObj, converted, coreSourceProperties);
            // Only this step receives coreSourceProperties; the other three work from jsonObj and
            // converted alone.
            ConvertJsonRepresentations(jsonObj, converted);
            ConvertJsonViewObjects(jsonObj, converted);

            // The returned instance is the same one passed to the four helpers, so whatever they
            // set on it is part of the result.
            return converted;
        }
    }
}
