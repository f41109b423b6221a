/*
 * Base converter that turns a domain instance into an entity pointing at a reference asset.
 * Convert checks ids and CanConvert, calls Validate and asks the subclass for parameter bindings.
 * It then assembles components in a fixed order: member of the parent, instance reference,
 * bindings, default name, optional assigned name, subclass components, optional foreign
 * properties, and finally the instance's own components. When Library is configured, both the
 * declarations reference and the instance reference carry the library model id and version.
 * Otherwise the instance refers to the asset in the same model.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Extension.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Utilities;
using BoolValue = Google.Protobuf.WellKnownTypes.BoolValue;
using DefaultNameComponent = Zalsavex.Data.Core.V1.DefaultName;
using DoubleValue = Google.Protobuf.WellKnownTypes.DoubleValue;

namespace Zalsavex.Plugin.Core.Transport.V2.NativeGeometry;

public abstract class NativeInstanceConverter<TInstance> where TInstance : DomainObject
{
    protected abstract Guid GetReferenceAssetId(TInstance instance);

    protected virtual StandardLibraryModel? Library => null;

    protected virtual bool IncludeAssignedName => true;

    protected abstract ParameterBindingsBehavior? CreateBindings(TInstance instance);

    public Entity? Convert(TInstance instance, Guid modelAssetId, bool instanceProperties = false)
    {
        // A null instance, an empty object id, an empty reference asset id or a failed CanConvert
        // yields null before Validate or CreateBindings run.
        if (
            instance is null
            || instance.ObjectId == Guid.Empty
            || GetReferenceAssetId(instance) == Guid.Empty
            || !CanConvert(instance)
        )
        {
            return null;
        }

        // Runs only after the guards pass and before bindings are built.
        Validate(instance);
        var bindings = CreateBindings(instance);
        if (bindings is null)
        {
            return null;
        }

        // A null ParentObjectId is passed as Guid.Empty, together with the model asset id, to
        // derive the id used in the member component.
        var entityId = PersistenceModelIdHelper.ToZalsavex2InstanceParentObjectId(
            instance.ParentObjectId ?? Guid.Empty,
            modelAssetId
        );
        var name = GetName(instance);
        var components = new List<Component>
        {
            new() { TypeTag = ComponentTypeTags.Member, Value = GrpcRelationshipFactory.CreateMember(entityId).ToByteString() },
            new() { TypeTag = ComponentTypeTags.Instance, Value = CreateInstance(GetReferenceAssetId(instance)).ToByteString() },
            new() { TypeTag = ComponentTypeTags.ParameterBindingsBehavior, Value = bindings.ToByteString() },
            new() { TypeTag = ComponentTypeTags.DefaultName, Value = new DefaultNameComponent { Name = name }.ToByteString() },
        };
        // The same name fills both DefaultName and, unless a subclass turns it off, AssignedName.
        if (IncludeAssignedName)
        {
            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.AssignedName,
                Value = new AssignedName { Name = name }.ToByteString(),
            });
        }
        AddComponents(components, instance);
        // Foreign properties are attached only on request.
        if (instanceProperties)
        {
            AddForeignProperties(components, instance.Properties);
        }
        instance.ToComponents(components);
        // The entity id comes from the instance's ObjectId, not from the parent id computed above.
        return new Entity
        {
            EntityId = ToEntityId(instance.ObjectId),
            Components = { components },
        };
    }

    protected virtual void Validate(TInstance instance)
    {
    }

    protected virtual bool CanConvert(TInstance instance)
    {
        return true;
    }

    protected virtual void AddComponents(List<Component> components, TInstance instance)
    {
    }

    protected virtual string GetName(TInstance instance)
    {
        return instance.Name ?? string.Empty;
    }

    /// <summary>
    /// Declarations point at the ParameterDeclarations component of the reference asset entity, and
    /// resolved values point at this entity's ResolvedParameters component.
    /// </summary>
    protected ParameterBindingsBehavior CreateBindingsHeader(Guid referenceAssetId)
    {
        var behavior = new ParameterBindingsBehavior
        {
            Declarations = DataReferenceFactory.EntityComponent(
                ToEntityId(referenceAssetId),
                ComponentTypeTags.ParameterDeclarations
            ),
            Resolved = DataReferenceFactory.ThisEntityComponent(ComponentTypeTags.ResolvedParameters),
        };
        if (Library is { IsConfigured: true } library)
        {
            behavior.Declarations.Model = CreateLibraryModel(library);
        }

        return behavior;
    }

    protected static ParameterBinding Literal(Any value)
    {
        return new ParameterBinding { Value = value };
    }

    protected static ParameterBinding LiteralDouble(double meters)
    {
        return Literal(Any.Pack(new DoubleValue { Value = meters }));
    }

    /// <summary>
    /// An empty level id binds a literal 0.0; otherwise the binding refers to the level entity's
    /// relative elevation field.
    /// </summary>
    protected static ParameterBinding LevelElevation(Guid levelEntityId)
    {
        if (levelEntityId == Guid.Empty)
        {
            return LiteralDouble(0.0);
        }

        return new ParameterBinding
        {
            DataRef = DataReferenceFactory.EntityField(
                ToEntityId(levelEntityId),
                ComponentTypeTags.RelativeElevation,
                ComponentTypeTags.RelativeElevationField
            ),
        };
    }

    protected static void AddPlanarReference(List<Component> components, Guid levelEntityId)
    {
        components.Add(
            new Component
            {
                TypeTag = ComponentTypeTags.PlanarReference,
                Value = GrpcRelationshipFactory
                    .CreatePlanarReference(levelEntityId)
                    .ToByteString(),
            }
        );
    }

    /// <summary>
    /// Without a configured library, the instance refers to the asset in the same model. With one,
    /// it names the asset entity and the library model.
    /// </summary>
    private Instance CreateInstance(Guid referenceAssetId)
    {
        if (Library is not { IsConfigured: true } library)
        {
            return GrpcRelationshipFactory.CreateSameModelInstance(referenceAssetId);
        }

        return new Instance
        {
            Entity = new EntityReference { EntityId = ToEntityId(referenceAssetId) },
            Model = CreateLibraryModel(library),
        };
    }

    private static ModelReference CreateLibraryModel(StandardLibraryModel library)
    {
        return new ModelReference
        {
            ModelId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(library.ModelId)),
            ModelVersion = library.ModelVersion,
        };
    }

    /// <summary>
    /// Every Guid-based id here goes through the same big-endian conversion, so entity, asset and
    /// model references agree on byte order.
    /// </summary>
    private static ByteString ToEntityId(Guid objectId)
    {
        return ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(objectId));
    }

    private static void AddForeignProperties(
        List<Component> components,
        Dictionary<string, string>? properties
    )
    {
        // Null properties add nothing, but an empty dictionary still adds a component.
        if (properties is null)
        {
            return;
        }

        components.Add(
            new Component
            {
                TypeTag = ComponentTypeTags.ForeignProperties,
                Value = GrpcComponentFactory.CreateForeignProperties(properties).ToByteString(),
            }
        );
    }
}
