/*
 * Converts a DomainCurve into an API Entity made of serialized components. The number of segments
 * decides the geometry shape: one segment yields a Curve2 component plus an optional
 * CoordinateSystem3 component, and several segments yield a single Geometry2d component. If no
 * geometry component can be built, no entity is produced. Name, foreign properties and membership
 * components follow, then DomainObjectExtensions.ToComponents appends reference-geometry and
 * external-property components.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;

using DataCore = Zalsavex.Data.Core.V1;
using Geometry = Zalsavex.Data.Geometry.V1;
using Model = Zalsavex.Data.Model.V1;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

/// <summary>
/// public boundary entry point for converting <see cref="DomainCurve"/> to a Zalsavex.Api V1 <see cref="Entity"/>.
/// </summary>
public static class DomainCurveToEntityConverter
{
    /// <summary>
    /// Returns null when the curve is null, has an empty ObjectId, has no segments, or its geometry
    /// cannot be serialized; otherwise the entity id is the curve's ObjectId as bytes.
    /// </summary>
    public static Entity? ToEntity(DomainCurve curve, Guid modelAssetId)
    {
        if (curve is null || curve.ObjectId == Guid.Empty)
        {
            return null;
        }

        // A null Segments list fails this pattern just like an empty one, so both return null.
        if (curve.Segments is not { Count: > 0 } geometries)
        {
            return null;
        }

        // Only the single-segment path fills this. It is built here but added after the Member
        // component, so it sits later in the component list than the geometry.
        Component? coordinateSystemComponent = null;

        List<Component>? components;
        // Example: one segment gives a Curve2 component, possibly with a coordinate system. Three
        // segments take the else branch and become one Geometry2d component.
        if (geometries.Count == 1)
        {
            components = CreateCurve2Components(curve);
            coordinateSystemComponent = CreateCoordinateSystemComponent(curve);
        }
        else
        {
            components = CreateGeometry2dComponents(curve);
        }

        // A geometry failure on either path discards the whole entity rather than emitting one
        // without geometry.
        if (components is null)
        {
            return null;
        }

        // A curve with no parent passes Guid.Empty, so the helper still derives a parent id from
        // modelAssetId alone.
        Guid parentObjectId = PersistenceModelIdHelper
            .ToZalsavex2InstanceParentObjectId(curve.ParentObjectId ?? Guid.Empty, modelAssetId);

        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.DefaultName,
            Value = new DataCore.DefaultName
            {
                Name = curve.Name ?? string.Empty
            }.ToByteString()
        });

        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.ForeignProperties,
            Value = GrpcComponentFactory
                .CreateForeignProperties(curve.Properties)
                .ToByteString()
        });

        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.Member,
            Value = GrpcRelationshipFactory
                .CreateMember(parentObjectId)
                .ToByteString()
        });

        if (coordinateSystemComponent is not null)
        {
            components.Add(coordinateSystemComponent);
        }

        // Runs last, so reference-geometry and external-property components always come after the
        // ones added above.
        curve.ToComponents(components);

        Entity entity = new()
        {
            EntityId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(curve.ObjectId))
        };

        entity.Components.Add(components);

        return entity;
    }

    private static List<Component>? CreateCurve2Components(DomainCurve curve)
    {
        // Both a null result and a zero-length array count as failure.
        byte[] data = CurveToModelGeometryConverter.ToCurve2Component(curve);
        if (data is null || data.Length == 0)
        {
            return null;
        }

        return
        [
            new Component
            {
                TypeTag = ComponentTypeTags.Curve2,
                Value = ByteString.CopyFrom(data)
            }
        ];
    }

    private static Component? CreateCoordinateSystemComponent(DomainCurve curve)
    {
        // The pattern match filters out a null result, so the caller just skips the component.
        if (CurveToModelGeometryConverter.ToCoordinateSystem3Component(curve) is { } value)
        {
            return new Component
            {
                TypeTag = ComponentTypeTags.CoordinateSystem3,
                Value = value.ToByteString()
            };
        }

        return null;
    }

    private static List<Component>? CreateGeometry2dComponents(DomainCurve curve)
    {
        // The builder takes a collection; the curve is wrapped in a one-element array so all its
        // segments go into a single component.
        if (Geometry2dComponentBuilder.BuildComponent([curve]) is { } geometry2d)
        {
            return [geometry2d];
        }

        return null;
    }
}
