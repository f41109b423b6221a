using System;
using System.Collections.Generic;
using System.Text.Json;

using Almetia.Core.Serialization.Json.Model;
using Almetia.Core.Model.Geometry2;
using SketchLine = Almetia.Core.Serialization.Json.Model.SketchLine;
using SketchFreehand = Almetia.Core.Serialization.Json.Model.SketchFreehand;
using SketchRectangle = Almetia.Core.Serialization.Json.Model.SketchRectangle;
using TextObject = Almetia.Core.Serialization.Json.Model.TextObject;
using StaticAsset = Almetia.Core.Serialization.Json.Model.Assets.StaticAsset;
using AssetInstance = Almetia.Core.Serialization.Json.Model.Assets.AssetInstance;
using Line = Almetia.Core.Serialization.Json.Model.Geometry.Line;
using Mesh = Almetia.Core.Serialization.Json.Model.Geometry.Mesh;
using Plane = Almetia.Core.Model.Geometry2.Plane;
using Point = Almetia.Core.Serialization.Json.Model.Geometry.Point;
using PolyLine = Almetia.Core.Serialization.Json.Model.Geometry.PolyLine;
using Transform = Almetia.Core.Serialization.Json.Model.Math.Transform;
using Almetia.Core.Model;

namespace Almetia.Core.Serialization.Json.Factory
{
    /// <summary>
    /// Static factory that turns a Almetia object type and ID into a minimal JSON model object.
    /// Callers fill in the real content afterwards.
    /// </summary>
    public static class AlmetiaObjectFactory
    {
        /// <summary>
        /// Creates a JSON Almetia Object with base properties (IDs etc) and default child object properties (empty collections, zeroed numbers etc)
        /// </summary>
        /// <param name="objectType">Almetia object type of the new object</param>
        /// <param name="objectId">Almetia ID of the new object</param>
        /// <param name="parentId">Almetia ID of the object parent (optional)</param>
        /// <returns>Populated BareObject</returns>
        /// <exception cref="InvalidOperationException">
        /// Raised when an unknown/unsupported `AlmetiaObjectType` is provided
        /// </exception>
        public static IAlmetiaObject CreateBareObject(
            AlmetiaObjectType objectType,
            Guid objectId,
            Guid? parentId = default
        )
        {
            // Each supported type gets its IDs plus non-null defaults: empty strings, empty
            // collections, zero numbers, Unit 1 and default planes. Consumers can then append to
            // collections without null checks. Reference takes no parent ID, so parentId is
            // dropped for it. StaticAsset and ThreeDModelDynamicAsset get no child collection, so
            // their AlmetiaObjects stays null. Edge always throws, and so does any type not
            // listed. Adding a new AlmetiaObjectType value needs a new arm here, or the catch-all
            // throws. The JSON payloads are built from a parsed "{}" document so they serialize as
            // an empty object rather than null. Each sketch arm allocates its own zero-filled
            // nine-element transform array, so objects never share one.
            return objectType switch {
                AlmetiaObjectType.DeletedObject => new DeletedObject(){ AlmetiaObjectId= objectId, ParentObjectId= parentId},
                AlmetiaObjectType.Reference => new Reference(){ AlmetiaObjectId = objectId},
                AlmetiaObjectType.Edge => throw new InvalidOperationException($"Cannot create a bare JSON object of type {nameof(AlmetiaObjectType.Edge)}."),
                AlmetiaObjectType.Comment => new Comment(){ AlmetiaObjectId= objectId, ParentObjectId= parentId, Content= string.Empty},
                AlmetiaObjectType.Board => new Board(){ AlmetiaObjectId= objectId, ParentObjectId= parentId, Name=string.Empty, AlmetiaObjects=new List<IAlmetiaObject>()},
                AlmetiaObjectType.Frame => new Frame(){ AlmetiaObjectId= objectId, ParentObjectId= parentId, Name=string.Empty, Width=0, Height=0, Plane= new Plane()},
                AlmetiaObjectType.Sketch => new Model.Assets.Sketch(){ AlmetiaObjectId= objectId, ParentObjectId= parentId, Name=string.Empty, AlmetiaObjects=new List<IAlmetiaObject>()},
                AlmetiaObjectType.StaticAsset => new StaticAsset(){ AlmetiaObjectId= objectId, ParentObjectId= parentId, Name=string.Empty},
                AlmetiaObjectType.AssetInstance => new AssetInstance(){ AlmetiaObjectId= objectId, ParentObjectId= parentId, Name=string.Empty, Order=0},
                AlmetiaObjectType.ThreeDModelDynamicAsset => new Model.Assets.ThreeDModelDynamicAsset(){ AlmetiaObjectId= objectId, ParentObjectId= parentId, Name=string.Empty},
                AlmetiaObjectType.View => new View(){ AlmetiaObjectId= objectId, ParentObjectId= parentId},
                AlmetiaObjectType.GeneratedStaticAsset => new Model.Assets.GeneratedStaticAsset(){ AlmetiaObjectId= objectId, ParentObjectId= parentId, Name=string.Empty, GeneratingService=0, GeneratingInputProperties= JsonDocument.Parse("{}", default)},
                AlmetiaObjectType.EcsObject => new EcsObject(){ AlmetiaObjectId= objectId, ParentObjectId= parentId, Contents= JsonDocument.Parse("{}", default)},
                AlmetiaObjectType.Point => new Point(){ AlmetiaObjectId= objectId, ParentObjectId= parentId, X=0, Y=0, Z=0, Unit= 1},
                AlmetiaObjectType.Line => new Line(){ AlmetiaObjectId= objectId, ParentObjectId= parentId, Start= new Point(){ X=0, Y=0, Z=0, Unit= 1}, End= new Point(){ X=0, Y=0, Z=0, Unit= 1}},
                AlmetiaObjectType.PolyLine => new PolyLine(){ AlmetiaObjectId= objectId, ParentObjectId= parentId, Points=Array.Empty<Point>(), Unit= 1},
                AlmetiaObjectType.Mesh => new Mesh(){ AlmetiaObjectId= objectId, ParentObjectId= parentId, Vertices=new List<double>(), Faces=new List<int>(), Unit = 1},
                AlmetiaObjectType.Transform => new Transform(){ AlmetiaObjectId= objectId, ParentObjectId= parentId, TransformMatrix=new List<IList<double>>()},
                AlmetiaObjectType.SketchLine => new SketchLine() {
                    AlmetiaObjectId=objectId,
                    ParentObjectId=parentId,
                    UserPoints=new List<Point2>(),
                    SketchTransform= new double[9],
                    Plane= new Plane(),
                    Order=0
                },
                AlmetiaObjectType.SketchFreehand => new SketchFreehand() {
                    AlmetiaObjectId=objectId,
                    ParentObjectId=parentId,
                    UserPoints=new List<Point2>(),
                    SketchTransform= new double[9],
                    Plane= new Plane(),
                    Order=0
                },
                AlmetiaObjectType.SketchRectangle => new SketchRectangle() {
                    AlmetiaObjectId=objectId,
                    ParentObjectId=parentId,
                    UserPoints=new List<Point2>(),
                    SketchTransform=new double[9],
                    Plane= new Plane(),
                    Length=0,
                    Width=0,
                    Order=0
                },
                AlmetiaObjectType.TextObject => new TextObject() {
                    AlmetiaObjectId=objectId,
                    ParentObjectId=parentId,
                    Content=string.Empty,
                    Width=0,
                    Order=0
                },
                _ => throw new InvalidOperationException($"Cannot create a bare JSON object of type {objectType}.")
            };
        }
    }
}
