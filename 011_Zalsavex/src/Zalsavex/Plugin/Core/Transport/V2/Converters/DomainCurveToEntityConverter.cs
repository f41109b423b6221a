/*
 * Converts a curve into an Entity whose geometry form depends on the segment count. A single
 * segment becomes a Curve2 component plus an optional CoordinateSystem3 from its workplane.
 * Several segments go through Geometry2dComponentBuilder and become one Geometry2d component.
 * Name, foreign properties and parent Member components are then appended, followed by the
 * coordinate system and the curve's own ToComponents output. Any failure to build the geometry
 * returns null for the whole entity.
 */
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using System;
using System.Collections.Generic;
using Curve2 = Zalsavex.Data.Model.V1.Curve2;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
    /// <summary>
    /// Converts <see cref="DomainCurve"/> instances to grpc <see cref="Entity"/> instances.
    /// </summary>
    /// <remarks>
    /// This converter produces 1 component per concern (curve geometry, name, member, properties).
    /// </remarks>
    public static class DomainCurveToEntityConverter
    {
        public static Entity ToEntity(DomainCurve curve, Guid modelAssetId)
        {
            // Unlike the mesh converter, an empty ObjectId rejects the curve instead of being
            // serialized.
            if (curve == null || curve.ObjectId == Guid.Empty)
            {
                return null;
            }

            var segments = curve.Segments;
            if (segments == null || segments.Count == 0)
            {
                return null;
            }

            Component coordinateSystemComponent = null;
            List<Component> geometryComponents;

            // Choosing by count matches ToCurve2Component, which accepts exactly one segment and
            // nothing else.
            if (segments.Count == 1)
            {
                geometryComponents = CreateCurve2Components(curve);
                // The coordinate system is built here but appended later, after Member, so it sits
                // near the end of the component list.
                coordinateSystemComponent = CreateCoordinateSystemComponent(curve);
            }
            else
            {
                geometryComponents = CreateGeometry2dComponents(curve);
            }

            if (geometryComponents == null)
            {
                return null;
            }

            var component = new Component
            {
                TypeTag = ComponentTypeTags.DefaultName,
                Value = (new DefaultName { Name = curve.Name ?? string.Empty }).ToByteString()
            };
            // Curves get only a DefaultName component; no AssignedName is written here.
            geometryComponents.Add(component);

            // Add properties component
            geometryComponents.Add(new Component
            {
                TypeTag = ComponentTypeTags.ForeignProperties,
                Value = GrpcComponentFactory.CreateForeignProperties(curve.Properties).ToByteString()
            });

            var entityIdBytes = ByteString.CopyFrom(
                GuidSerializationHelper.ToBigEndianBytes(curve.ObjectId));

            // A missing parent is passed on as Guid.Empty, so Member is written for every curve
            // that gets this far.
            var parentZalsavex2Id =
                PersistenceModelIdHelper.ToZalsavex2InstanceParentObjectId(
                    curve.ParentObjectId ?? Guid.Empty, modelAssetId);
            var member = GrpcRelationshipFactory.CreateMember(parentZalsavex2Id);
            geometryComponents.Add(new Component
            {
                TypeTag = ComponentTypeTags.Member,
                Value = member.ToByteString()
            });

            // This is null on the multi-segment path or when the curve has no workplane, and then
            // the entity carries no CoordinateSystem3.
            if (coordinateSystemComponent != null)
            {
                geometryComponents.Add(coordinateSystemComponent);
            }

            curve.ToComponents(geometryComponents);

            return new Entity
            {
                EntityId = entityIdBytes,
                Components = { geometryComponents }
            };
        }

        private static List<Component> CreateCurve2Components(DomainCurve curve)
        {
            var curveBytes = CurveToModelGeometryConverter.ToCurve2Component(curve);
            // Empty bytes count as a failed conversion, so a Curve2 component never carries an
            // empty payload.
            if (curveBytes == null || curveBytes.Length == 0)
            {
                return null;
            }

            return new List<Component>
            {
                new Component
                {
                    TypeTag = ComponentTypeTags.Curve2,
                    Value = ByteString.CopyFrom(curveBytes)
                }
            };
        }

        private static Component CreateCoordinateSystemComponent(DomainCurve curve)
        {
            var cs3 = CurveToModelGeometryConverter.ToCoordinateSystem3Component(curve);
            if (cs3 == null)
            {
                return null;
            }

            return new Component
            {
                TypeTag = ComponentTypeTags.CoordinateSystem3,
                Value = cs3.ToByteString()
            };
        }

        private static List<Component> CreateGeometry2dComponents(DomainCurve curve)
        {
            // The single curve is wrapped in a one-element array because the builder takes a
            // collection of curves.
            var component = Geometry2dComponentBuilder.BuildComponent(new[] { curve });
            return component != null ? new List<Component> { component } : null;
        }
    }
}
