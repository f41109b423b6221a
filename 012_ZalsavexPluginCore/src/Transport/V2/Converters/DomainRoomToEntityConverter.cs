/*
 * Turns a DomainRoom into a gRPC Entity whose id is the room's ObjectId as big-endian bytes.
 * ToEntity needs a non-null room with a non-empty ObjectId and LevelEntityId, and a boundary that
 * encodes to non-empty WKB; otherwise it returns null. The boundary component holds the WKB
 * polygon built from the rings' X and Y, the segment references and the encoded curve loops. Room,
 * foreign-property, planar-reference and member components follow it, and then the room's own
 * ToComponents gets the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Spatial.V1;
using Zalsavex.Extension.V1;
using Zalsavex.Plugin.Core.Domain.Data.Spatial;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Core.WkbGeometry;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

/// <summary>
/// Converts a <see cref="DomainRoom"/> into a <see cref="Zalsavex.Api.V1.Entity"/> for gRPC persistence. The entity
/// includes a 2D spatial boundary with segment references and loops, the room name and number, foreign
/// properties, planar reference to the level and membership in the parent object.
/// </summary>
public static class DomainRoomToEntityConverter
{
    public static Entity ToEntity(
        DomainRoom room,
        Guid modelAssetId)
    {
        if (room == null || room.ObjectId == Guid.Empty || room.LevelEntityId == Guid.Empty)
            return null;

        var boundary = BuildSpatialBoundary(room);
        if (boundary == null)
            return null;

        // Each payload is a protobuf message serialized with ToByteString and labelled by its
        // TypeTag. A room with no ParentObjectId passes Guid.Empty, together with modelAssetId, to
        // the parent id helper for the member component.
        var comps = new List<Component>
        {
            new Component
            {
                TypeTag = ComponentTypeTags.SpatialBoundary2D,
                Value = boundary.ToByteString()
            },
            new Component
            {
                TypeTag = ComponentTypeTags.Room,
                Value = new Room
                {
                    Name = room.Name ?? string.Empty,
                    Number = room.Number ?? string.Empty
                }.ToByteString()
            },
            new Component
            {
                TypeTag = ComponentTypeTags.ForeignProperties,
                Value = GrpcComponentFactory.CreateForeignProperties(room.Properties).ToByteString()
            },
            new Component
            {
                TypeTag = ComponentTypeTags.PlanarReference,
                Value = GrpcRelationshipFactory.CreatePlanarReference(room.LevelEntityId).ToByteString()
            },
            new Component
            {
                TypeTag = ComponentTypeTags.Member,
                Value = GrpcRelationshipFactory
                    .CreateMember(PersistenceModelIdHelper.ToZalsavex2InstanceParentObjectId(room.ParentObjectId ?? Guid.Empty, modelAssetId))
                    .ToByteString()
            }
        };

        // Receives the list only after the five standard components are in place.
        room.ToComponents(comps);

        // EntityId uses the same big-endian Guid encoding as the segment and model references in
        // the boundary.
        var entity = new Entity
        {
            EntityId = ByteString.CopyFrom(room.ObjectId.ToBigEndianBytes())
        };
        entity.Components.Add(comps);
        return entity;
    }

    private static SpatialBoundary2D BuildSpatialBoundary(DomainRoom room)
    {
        var wkb = EncodeBoundaryWkb(room.BoundaryRings);
        // Null or empty WKB, for example from missing rings, means no boundary and therefore no
        // entity.
        if (wkb == null || wkb.Length == 0)
            return null;

        var boundary = new SpatialBoundary2D { Wkb = ByteString.CopyFrom(wkb) };

        if (room.SegmentReferences != null)
        {
            foreach (var reference in room.SegmentReferences)
            {
                // References without a bounding entity are dropped; the rest keep their ring and
                // segment indexes unchanged.
                if (reference.BoundingEntityId == Guid.Empty)
                    continue;

                // BoundingModel is set only when both the model asset id and the version are
                // present; if either is missing, the reference names the entity alone.
                var entityReference = new BoundarySegmentReference
                {
                    RingIndex = reference.RingIndex,
                    SegmentIndex = reference.SegmentIndex,
                    BoundingEntity = new EntityReference { EntityId = ByteString.CopyFrom(reference.BoundingEntityId.ToBigEndianBytes()) }
                };

                // Reference the model that owns the bounding entity when it is known.
                if (reference.BoundingModelAssetId is Guid boundingModelId && reference.BoundingModelVersion is int boundingModelVersion)
                    entityReference.BoundingModel = new ModelReference
                    {
                        ModelId = ByteString.CopyFrom(boundingModelId.ToBigEndianBytes()),
                        ModelVersion = boundingModelVersion
                    };

                boundary.SegmentReferences.Add(entityReference);
            }
        }

        // Loops are added after all the segment references.
        foreach (var loop in EncodeBoundaryLoops(room.BoundaryLoops))
            boundary.Loops.Add(loop);

        return boundary;
    }

    private static IReadOnlyList<Curve2List> EncodeBoundaryLoops(
        IReadOnlyList<IReadOnlyList<DomainCurveGeometry>> loops)
    {
        // No loops gives an empty list, so the boundary simply has no Loops.
        if (loops == null || loops.Count == 0)
            return Array.Empty<Curve2List>();

        var encoded = new List<Curve2List>(loops.Count);
        foreach (var loop in loops)
        {
            var curveList = new Curve2List();
            foreach (var curve in loop)
            {
                var geometry = CurveToModelGeometryConverter.ToGeometryCurve2(curve);
                // Curves the converter returns as null are skipped.
                if (geometry != null)
                    curveList.Curves.Add(geometry);
            }

            // A loop left with no curves is dropped, so output loop positions can differ from the
            // input's.
            if (curveList.Curves.Count > 0)
                encoded.Add(curveList);
        }

        return encoded;
    }

    private static byte[] EncodeBoundaryWkb(IReadOnlyList<IReadOnlyList<DomainPoint3D>> rings)
    {
        if (rings == null || rings.Count == 0)
            return null;

        // Each 3D point keeps only X and Y, so a point (2, 3, 10) becomes (2, 3) and Z is lost.
        // Whether any boundary exists then depends on what WkbPolygon.TryCreate and the writer
        // produce from these rings.
        var polygon = WkbPolygon.TryCreate(rings
            .Select(ring => (IReadOnlyList<(double X, double Y)>)ring
                .Select(point => (point.X, point.Y))
                .ToList())
            .ToList());

        return WkbGeometryWriter.Write(polygon);
    }
}
