/*
 * Builds a wire Entity from a mesh domain object. The mesh is first turned into graphics geometry,
 * then each concern (geometry, default and assigned name, isometry, foreign properties, color,
 * parent membership, opacity) is serialized into its own tagged Component. The entity id is the
 * big-endian byte form of the mesh's ObjectId. The mesh's own ToComponents hook runs last, so it
 * can add to the fixed list. A null mesh or a failed geometry conversion yields null instead of a
 * partial entity.
 */
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.Graphics.V1;
using Zalsavex.Data.Style.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
    /// <summary>
    /// Converts <see cref="DomainMesh"/> instances to grpc <see cref="Entity"/> instances.
    /// </summary>
    /// <remarks>
    /// This converter produces 1 component per concern (mesh, name, member, isometry, properties, color, opacity).
    /// </remarks>
    public static class AlmetiaMeshToEntityConverter
    {
        public static Entity ToEntity(DomainMesh almetiaMesh, Guid modelAssetId)
        {
            if (almetiaMesh == null)
            {
                return null;
            }

            // A failed geometry conversion rejects the whole mesh, so no entity is produced
            // without a Mesh payload.
            var graphicsGeometry = MeshToGraphicsGeometryConverter.ToGeometry(almetiaMesh);
            if (graphicsGeometry == null)
            {
                return null;
            }

            var entityIdBytes = ByteString.CopyFrom(
                GuidSerializationHelper.ToBigEndianBytes(almetiaMesh.ObjectId));

            // A missing parent is passed on as Guid.Empty, so the Member component is written for
            // every mesh; how that empty parent maps is decided by
            // ToZalsavex2InstanceParentObjectId.
            var member = GrpcRelationshipFactory.CreateMember(
                PersistenceModelIdHelper.ToZalsavex2InstanceParentObjectId(
                    almetiaMesh.ParentObjectId ?? Guid.Empty, modelAssetId));

            var mesh = new Zalsavex.Data.Core.V1.Mesh();
            mesh.Data.Add(graphicsGeometry);

            var isometry = GrpcComponentFactory.CreateIsometry(almetiaMesh.TransformationMatrix);

            var foreignProperties = GrpcComponentFactory.CreateForeignProperties(almetiaMesh.Properties);
                
            var color = GrpcComponentFactory.CreateColor(almetiaMesh.BaseColor);

            var opacity = GrpcComponentFactory.CreateOpacity(almetiaMesh.Opacity);

            // The same fallback feeds both DefaultName and AssignedName, so a null name becomes an
            // empty string in both.
            var name = almetiaMesh.Name ?? string.Empty;
            var opacityComponent = new Component
            {
                TypeTag = ComponentTypeTags.Opacity,
            };
            // The Opacity tag is always emitted, but its Value is set only when the opacity
            // magnitude is at least 1e-10. For example, 0 leaves the payload as the protobuf
            // default of empty bytes, while 0.5 serializes the Opacity message.
            if (Math.Abs(opacity.Value) >= 1e-10f)
            {
                opacityComponent.Value = opacity.ToByteString();
            }
            var components = new List<Component>
            {
                new Component
                {
                    TypeTag = ComponentTypeTags.Mesh,
                    Value = mesh.ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.DefaultName,
                    Value = (new DefaultName { Name = name }).ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.AssignedName,
                    Value = (new AssignedName { Name = name }).ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.Isometry,
                    Value = isometry.ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.ForeignProperties,
                    Value = foreignProperties.ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.Color,
                    Value = color.ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.Member,
                    Value = member.ToByteString()
                },
                opacityComponent,
            };

            // Runs after the fixed components are in place, so anything the mesh appends comes
            // after the opacity component.
            almetiaMesh.ToComponents(components);

            return new Entity
            {
                EntityId = entityIdBytes,
                Components = { components }
            };
        }
    }
}
