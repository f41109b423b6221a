/*
 * Builds placeholder JSON model objects for a requested object type. CreateBareObject switches on
 * the AlmetiaObjectType value and returns a new instance holding the given object id and, for
 * every type but Reference, the given parent id. It fills the other required members with empty
 * strings, zeros, empty collections or empty JSON documents. The class keeps no state. Edge, and
 * any type without a case, cause an InvalidOperationException instead of a returned object.
 * Through the Model alias, names such as Model.Board resolve to the JSON model namespace and not
 * to Almetia.Core.Model.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Almetia.Core.Model.Geometry.Edge;
using Almetia.Core.Model.Geometry2;
using Almetia.Core.Model.Math;
using Almetia.Core.Serialization.Json.Model.Assets;
using System;
using System.Collections.Generic;

using Model = Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Factory
{
    public static class AlmetiaObjectFactory
    {
        /// <summary>
        /// parentId defaults to null, so callers that leave it out get objects with no parent. The
        /// result is typed as the JSON model interface, so callers must cast it to reach
        /// type-specific members such as Name or Points.
        /// </summary>
        public static Model.IAlmetiaObject CreateBareObject(AlmetiaObjectType objectType, Guid objectId, Guid? parentId = null)
        {
            // Each case builds its object with an initializer and returns at once, so no case
            // falls through into another.
            switch (objectType)
            {
                case AlmetiaObjectType.DeletedObject:
                    return new Model.DeletedObject
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId
                    };
                // Reference ignores parentId: only AlmetiaObjectId is assigned, even when a parent
                // id is passed.
                case AlmetiaObjectType.Reference:
                    return new Model.Reference
                    {
                        AlmetiaObjectId = objectId
                    };
                // Edge is rejected on purpose. It raises the same exception type as the default
                // branch, but with a fixed message.
                case AlmetiaObjectType.Edge:
                    throw new InvalidOperationException("Cannot create a bare JSON object of type Edge.");
                case AlmetiaObjectType.Comment:
                    return new Model.Comment
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Content = String.Empty
                    };
                // Board, and Sketch below, get their own new empty child list, so callers can add
                // children to the result without first checking for null.
                case AlmetiaObjectType.Board:
                    return new Model.Board
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Name = String.Empty,
                        AlmetiaObjects = new List<Model.IAlmetiaObject>()
                    };
                // A bare Frame has zero width and height and a newly constructed Plane.
                case AlmetiaObjectType.Frame:
                    return new Model.Frame
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Name = String.Empty,
                        Width = 0,
                        Height = 0,
                        Plane = new Plane()
                    };
                case AlmetiaObjectType.Sketch:
                    return new Model.Assets.Sketch
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Name = String.Empty,
                        AlmetiaObjects = new List<Model.IAlmetiaObject>()
                    };
                case AlmetiaObjectType.StaticAsset:
                    return new StaticAsset()
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Name = String.Empty
                    };
                case AlmetiaObjectType.Viewport:
                    return new Model.Viewport
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Name = String.Empty
                    };
                case AlmetiaObjectType.ViewAnnotationSymbol:
                    return new Model.ViewAnnotationSymbol
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId
                    };
                case AlmetiaObjectType.ViewAsset:
                    return new Model.Assets.ViewAsset
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Name = String.Empty
                    };
                case AlmetiaObjectType.SheetSet:
                    return new SheetSet
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Name = String.Empty
                    };
                case AlmetiaObjectType.Sheet:
                    return new Sheet
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Name = String.Empty
                    };
                case AlmetiaObjectType.AssetInstance:
                    return new AssetInstance
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Name = String.Empty,
                        Order = 0.0
                    };
                case AlmetiaObjectType.ThreeDModelDynamicAsset:
                    return new ThreeDModelDynamicAsset
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Name = String.Empty
                    };
                case AlmetiaObjectType.View:
                    return new Model.View
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId
                    };
                // Each call parses "{}" into a new JsonDocument. The generated asset starts with
                // an empty JSON object as its input properties and a GeneratingService of 0;
                // EcsContainer gets its Contents the same way.
                case AlmetiaObjectType.GeneratedStaticAsset:
                    return new GeneratedStaticAsset
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Name = String.Empty,
                        GeneratingService = 0,
                        GeneratingInputProperties = System.Text.Json.JsonDocument.Parse("{}")
                    };
                case AlmetiaObjectType.EcsContainer:
                    return new Model.EcsObject
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Contents = System.Text.Json.JsonDocument.Parse("{}")
                    };
                // Point, both endpoints of Line, PolyLine and Mesh all use Unit 1 as their default
                // unit value.
                case AlmetiaObjectType.Point:
                    return new Model.Geometry.Point
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        X = 0.0,
                        Y = 0.0,
                        Z = 0.0,
                        Unit = 1
                    };
                // Start and End are two separate Point instances, both at 0,0,0, so changing one
                // endpoint does not move the other. The endpoints are given no id or parent.
                case AlmetiaObjectType.Line:
                    return new Model.Geometry.Line
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Start = new Model.Geometry.Point
                        {
                            X = 0.0,
                            Y = 0.0,
                            Z = 0.0,
                            Unit = 1
                        },
                        End = new Model.Geometry.Point
                        {
                            X = 0.0,
                            Y = 0.0,
                            Z = 0.0,
                            Unit = 1
                        }
                    };
                // Points is a zero-length array, so adding points means assigning a new array
                // rather than writing into this one.
                case AlmetiaObjectType.PolyLine:
                    return new Model.Geometry.PolyLine
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Points = Array.Empty<Model.Geometry.Point>(),
                        Unit = 1
                    };
                case AlmetiaObjectType.Mesh:
                    return new Model.Geometry.Mesh
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Vertices = new List<double>(),
                        Faces = new List<int>(),
                        Unit = 1
                    };
                // The matrix starts as an empty outer list with no rows. Code that reads it must
                // not assume any fixed size.
                case AlmetiaObjectType.Transform:
                    return new Model.Math.Transform
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        TransformMatrix = new List<IList<double>>()
                    };
                // The four sketch shapes share the same defaults: no user points, a nine-element
                // SketchTransform with every element zero, a new Plane, and Order 0.
                // SketchRectangle also sets Length and Width to zero.
                case AlmetiaObjectType.SketchLine:
                    return new Model.SketchLine
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        UserPoints = new List<Almetia.Core.Model.Geometry2.Point2>(),
                        SketchTransform = new double[9],
                        Plane = new Plane(),
                        Order = 0.0
                    };
                case AlmetiaObjectType.SketchFreehand:
                    return new Model.SketchFreehand
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        UserPoints = new List<Almetia.Core.Model.Geometry2.Point2>(),
                        SketchTransform = new double[9],
                        Plane = new Plane(),
                        Order = 0.0
                    };
                case AlmetiaObjectType.SketchRectangle:
                    return new Model.SketchRectangle
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        UserPoints = new List<Almetia.Core.Model.Geometry2.Point2>(),
                        SketchTransform = new double[9],
                        Plane = new Plane(),
                        Order = 0.0,
                        Length = 0.0,
                        Width = 0.0
                    };
                case AlmetiaObjectType.SketchPolyline:
                    return new Model.SketchPolyline
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        UserPoints = new List<Almetia.Core.Model.Geometry2.Point2>(),
                        SketchTransform = new double[9],
                        Plane = new Plane(),
                        Order = 0.0
                    };
                // TextObject starts with empty content and zero width and order.
                case AlmetiaObjectType.TextObject:
                    return new Model.TextObject
                    {
                        AlmetiaObjectId = objectId,
                        ParentObjectId = parentId,
                        Content = String.Empty,
                        Width = 0.0,
                        Order = 0.0
                    };
                // Any enum value without a case, including values not named in the enum, ends
                // here, and the message includes that value.
                default:
                    throw new InvalidOperationException($"Cannot create a bare JSON object of type {objectType}.");
            }
        }
    }
}
