using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Spatial.V1;
using Zalsavex.Extension.V1;
using Zalsavex.Plugin.Core.Domain.Data.Spatial;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Core.WkbGeometry;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

/// <summary>
/// Converts Zalsavex2 <see cref="DomainRoom"/> (typed entity) to Zalsavex2 <see cref="Entity"/> for publishing.
/// Writes SpatialBoundary2D (derived from the room's polygon boundary), Data.Spatial.V1.Room, Data.ForeignProperties.V1.Properties,
/// Relationships.V1.PlanarReference, and Relationships.V1.Member based on the room's object ID, level ID, and parent object ID.
/// </summary>
public static class DomainRoomToEntityConverter
{
    /// <summary>
    /// Converts a <see cref="DomainRoom"/> to a Zalsavex2 <see cref="Entity"/> for publishing.
    /// Returns null if the room, ObjectId, or LevelEntityId is empty, or if no polygon boundary can be built from the room's geometry.
    /// </summary>
    /// <param name="room">The room to convert.</param>
    /// <param name="modelAssetId">Model ID for RecVersionId generation. Use <see cref="Guid.Empty"/> for the root model.</param>
    public static Entity? ToEntity(DomainRoom room, Guid modelAssetId)
    {
        // A room is dropped rather than sent without an identity or a level, because both feed the
        // entity ID and the planar reference.
        if (room is null || room.ObjectId == Guid.Empty || room.LevelEntityId == Guid.Empty)
        {
            return null;
        }

        // The boundary is built before anything else so a room with no encodable polygon costs no
        // component work.
        var boundary = BuildSpatialBoundary(room);
        if (boundary is null)
        {
            return null;
        }

        // A null parent becomes Guid.Empty before being mapped with the model ID; the helper
        // decides what owner that yields.
        var memberOwnerObjectId = PersistenceModelIdHelper.ToZalsavex2InstanceParentObjectId(
            room.ParentObjectId ?? Guid.Empty,
            modelAssetId);

        // The list order fixes the component order in the entity: boundary, room, foreign
        // properties, planar reference, member, then whatever ToComponents appends.
        var components = new List<Component>
        {
            new Component
            {
                // The boundary is serialized here, so it must be complete, with references and
                // loops, before the list is built.
                TypeTag = ComponentTypeTags.SpatialBoundary2D,
                Value = boundary.ToByteString(),
            },
            new Component
            {
                TypeTag = ComponentTypeTags.Room,
                Value = new Zalsavex.Data.Spatial.V1.Room
                {
                    Name = room.Name ?? string.Empty,
                    Number = room.Number ?? string.Empty,
                }.ToByteString(),
            },
            new Component
            {
                TypeTag = ComponentTypeTags.ForeignProperties,
                Value = GrpcComponentFactory.CreateForeignProperties(room.Properties).ToByteString(),
            },
            new Component
            {
                TypeTag = ComponentTypeTags.PlanarReference,
                Value = GrpcRelationshipFactory.CreatePlanarReference(room.LevelEntityId).ToByteString(),
            },
            new Component
            {
                TypeTag = ComponentTypeTags.Member,
                Value = GrpcRelationshipFactory.CreateMember(memberOwnerObjectId).ToByteString(),
            },
        };

        // Shared object components are appended after the room-specific ones, into the same list.
        DomainObjectExtensions.ToComponents(room, components);

        // The entity ID is the room's object ID in big-endian byte order, matching how the
        // bounding entity references are encoded.
        return new Entity
        {
            EntityId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(room.ObjectId)),
            Components = { components },
        };
    }

    /// <summary>
    /// Builds the Zalsavex2 spatial boundary from the room's WKB polygon, its boundary segment references,
    /// and its 2D curve loops (the exterior loop and the interior loops are separate entries in <c>SpatialBoundary2D.Loops</c>).
    /// Returns null when no WKB polygon can be encoded.
    /// </summary>
    private static SpatialBoundary2D? BuildSpatialBoundary(DomainRoom room)
    {
        // An empty byte array is treated like null, so a polygon the writer cannot express still
        // yields no boundary.
        var wkb = EncodeBoundaryWkb(room.BoundaryRings);
        if (wkb is null || wkb.Length == 0)
        {
            return null;
        }

        var boundary = new SpatialBoundary2D
        {
            Wkb = ByteString.CopyFrom(wkb),
        };

        if (room.SegmentReferences is not null)
        {
            foreach (var segmentReference in room.SegmentReferences)
            {
                // A segment reference without a bounding entity carries nothing to link to and is
                // skipped; ring and segment indexes are copied as given.
                if (segmentReference.BoundingEntityId == Guid.Empty)
                {
                    continue;
                }

                var boundaryReference = new BoundarySegmentReference
                {
                    RingIndex = segmentReference.RingIndex,
                    SegmentIndex = segmentReference.SegmentIndex,
                    BoundingEntity = new EntityReference
                    {
                        EntityId = ByteString.CopyFrom(
                            GuidSerializationHelper.ToBigEndianBytes(segmentReference.BoundingEntityId)),
                    },
                };

                // The model reference is set only when both asset ID and version are known; a lone
                // one of the two is dropped.
                if (segmentReference.BoundingModelAssetId.HasValue
                    && segmentReference.BoundingModelVersion.HasValue)
                {
                    boundaryReference.BoundingModel = new ModelReference
                    {
                        ModelId = ByteString.CopyFrom(
                            GuidSerializationHelper.ToBigEndianBytes(segmentReference.BoundingModelAssetId.Value)),
                        ModelVersion = segmentReference.BoundingModelVersion.Value,
                    };
                }

                boundary.SegmentReferences.Add(boundaryReference);
            }
        }

        // Loops are appended in source order after the segment references; an empty result leaves
        // Loops empty.
        foreach (var curveLoop in EncodeBoundaryLoops(room.BoundaryLoops))
        {
            boundary.Loops.Add(curveLoop);
        }

        return boundary;
    }

    /// <summary>
    /// Encodes the room's boundary as one <see cref="Curve2List"/> per loop, in the order of
    /// <see cref="DomainRoom.BoundaryLoops"/>. Loops without any convertible curve are skipped.
    /// </summary>
    private static IReadOnlyList<Curve2List> EncodeBoundaryLoops(
        IReadOnlyList<IReadOnlyList<DomainCurveGeometry>>? loops)
    {
        if (loops is null || loops.Count == 0)
        {
            return [];
        }

        // The capacity is an upper bound, since loops with no convertible curve are left out.
        var result = new List<Curve2List>(loops.Count);
        foreach (var loop in loops)
        {
            var loopMessage = new Curve2List();
            foreach (var curve in loop)
            {
                // Curves the converter cannot express come back null and are skipped, so a loop
                // may hold fewer curves than its source.
                var curveMessage = CurveToModelGeometryConverter.ToGeometryCurve2(curve);
                if (curveMessage is not null)
                {
                    loopMessage.Curves.Add(curveMessage);
                }
            }

            // A loop left with no curves is omitted, so loop indexes here need not match
            // BoundaryLoops indexes.
            if (loopMessage.Curves.Count > 0)
            {
                result.Add(loopMessage);
            }
        }

        return result;
    }

    /// <summary>
    /// Encodes the polygon boundary as WKB. The exterior is rings[0] and interior holes are rings 1+.
    /// Returns null when no rings are provided.
    /// </summary>
    private static byte[]? EncodeBoundaryWkb(IReadOnlyList<IReadOnlyList<DomainPoint3D>>? rings)
    {
        if (rings is null || rings.Count == 0)
        {
            return null;
        }

        // Only X and Y are kept; Z is dropped. Ring 0 is the exterior and later rings are holes.
        var polygon = WkbPolygon.TryCreate(
            rings
                .Select(ring => (IReadOnlyList<(double X, double Y)>)ring
                    .Select(point => (point.X, point.Y))
                    .ToList())
                .ToList());
        // The writer receives whatever TryCreate returns, including a failed polygon.
        return WkbGeometryWriter.Write(polygon);
    }
}
