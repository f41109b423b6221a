/*
 * Builds one API Entity from a domain mesh. Its geometry goes through
 * MeshToGraphicsGeometryConverter, then mesh data, name, isometry, foreign properties, color,
 * parent membership and opacity are serialized into tagged components, and the entity is keyed by
 * the ObjectId bytes. A null mesh, or a geometry conversion that yields null, ends the build with
 * a null result. The mesh is handed the finished component list just before the entity is created.
 */
using System;
using System.Collections.Generic;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.Graphics.V1;
using Google.Protobuf;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

public static class AlmetiaMeshToEntityConverter
{
    public static Entity ToEntity(DomainMesh almetiaMesh, Guid modelAssetId)
    {
        if (almetiaMesh == null)
        {
            return null;
        }

        var geometry = MeshToGraphicsGeometryConverter.ToGeometry(almetiaMesh);
        if (geometry == null)
        {
            return null;
        }

        var meshIdBytes = GuidSerializationHelper.ToBigEndianBytes(almetiaMesh.ObjectId);
        var entityId = ByteString.CopyFrom(meshIdBytes);
        // A mesh with no parent still gets a Member component, because Guid.Empty is passed to the
        // id helper together with modelAssetId. The asset-instance converter instead omits Member
        // when the parent is missing.
        var parentMeshRel = GrpcRelationshipFactory.CreateMember(PersistenceModelIdHelper.ToZalsavex2InstanceParentObjectId(almetiaMesh.ParentObjectId ?? Guid.Empty, modelAssetId));

        var meshComp = new Mesh();
        meshComp.Data.Add(geometry);

        var meshTransform = GrpcComponentFactory.CreateIsometry(almetiaMesh.TransformationMatrix);

        var foreignProperties = GrpcComponentFactory.CreateForeignProperties(almetiaMesh.Properties);

        var color = GrpcComponentFactory.CreateColor(almetiaMesh.BaseColor);

        var opacity = GrpcComponentFactory.CreateOpacity(almetiaMesh.Opacity);

        // One name feeds both DefaultName and AssignedName. A null name becomes an empty string
        // because protobuf string fields reject null.
        var meshName = almetiaMesh.Name ?? string.Empty;

        // Leave the opacity value empty when it is ~0
        var opacityComponent = new Zalsavex.Api.V1.Component { TypeTag = ComponentTypeTags.Opacity };
        // The Opacity component stays in the list even when its value is skipped, so an opacity of
        // 0 is sent as a component that carries only its type tag.
        if (Math.Abs(opacity.Value) >= 1e-10f)
        {
            opacityComponent.Value = opacity.ToByteString();
        }

        // Start with required components
        var meshComponents = new List<Zalsavex.Api.V1.Component>
        {
            new() { TypeTag = ComponentTypeTags.Mesh, Value = meshComp.ToByteString() },
            new() { TypeTag = ComponentTypeTags.DefaultName, Value = new DefaultName { Name = meshName }.ToByteString() },
            new() { TypeTag = ComponentTypeTags.AssignedName, Value = new AssignedName { Name = meshName }.ToByteString() },
            new() { TypeTag = ComponentTypeTags.Isometry, Value = meshTransform.ToByteString() },
            new() { TypeTag = ComponentTypeTags.ForeignProperties, Value = foreignProperties.ToByteString() },
            new() { TypeTag = ComponentTypeTags.Color, Value = color.ToByteString() },
            new() { TypeTag = ComponentTypeTags.Member, Value = parentMeshRel.ToByteString() },
            opacityComponent
        };

        // Whatever the list holds after this call becomes the entity's components, so the fixed
        // components above are already in place when the mesh sees it.
        almetiaMesh.ToComponents(meshComponents);

        return new Entity { EntityId = entityId, Components = { meshComponents } };
    }
}
