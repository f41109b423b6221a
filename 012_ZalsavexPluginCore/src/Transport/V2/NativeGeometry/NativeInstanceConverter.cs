using System;
using System.Collections.Generic;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Transport.V2.NativeGeometry
{
    /// <summary>
    /// Converts Plugin SDK instance graph descriptors to engine-native instance parameter models.
    /// </summary>
    /// <typeparam name="TInstance">The descriptor type handled by this converter.</typeparam>
    public abstract class NativeInstanceConverter<TInstance>
        where TInstance : DomainObject
    {
        /// <summary>
        /// Gets the type asset ID referenced by the instance parameter model.
        /// </summary>
        /// <param name="instance">The instance descriptor being converted.</param>
        /// <returns>The type asset object ID.</returns>
        protected abstract Guid GetReferenceAssetId(TInstance instance);

        /// <summary>
        /// Creates the parameter bindings behavior used by the native instance.
        /// </summary>
        /// <param name="instance">The instance descriptor being converted.</param>
        /// <returns>The bindings behavior payload.</returns>
        protected abstract ParameterBindingsBehavior CreateBindings(TInstance instance);

        /// <summary>
        /// Converts an instance descriptor into a Zalsavex entity at the requested composition level.
        /// </summary>
        /// <param name="instance">The instance descriptor to convert.</param>
        /// <param name="modelAssetId">Object identifier of the enclosing model asset; used to qualify <see cref="DomainObject.ParentObjectId"/> for protocol consumers.</param>
        /// <param name="instanceProperties">Whether foreign properties should be included on the instance entity.</param>
        /// <returns>The converted instance entity, or <see langword="null"/> when the instance is incomplete.</returns>
        public Entity? Convert(TInstance instance, Guid modelAssetId, bool instanceProperties = false)
        {
            // Each of these ends conversion with null instead of throwing: a missing instance, an
            // empty object ID, an empty type reference, or a subclass veto through CanConvert.
            // GetReferenceAssetId is called here and again for the Instance component, so it
            // should return the same value each time.
            if (instance is null ||
                instance.ObjectId == Guid.Empty ||
                GetReferenceAssetId(instance) == Guid.Empty ||
                !CanConvert(instance))
            {
                return null;
            }

            // Validate runs only after the null checks above, so overrides can assume a non-null
            // instance with non-empty IDs; an exception thrown here propagates to the caller
            // rather than yielding null.
            Validate(instance);

            // Bindings are built before any components so that a subclass can still refuse the
            // instance by returning null, even though the abstract signature is non-nullable.
            ParameterBindingsBehavior? bindings = CreateBindings(instance);
            if (bindings is null)
            {
                return null;
            }

            // A missing parent is passed on as Guid.Empty instead of skipping the Member
            // component, so every instance entity always carries exactly one Member.
            Guid parentId = PersistenceModelIdHelper.ToZalsavex2InstanceParentObjectId(
                instance.ParentObjectId ?? Guid.Empty,
                modelAssetId);
            // The same name feeds both DefaultName and, when enabled, AssignedName, so the two
            // always match on a freshly converted entity.
            string name = GetName(instance);
            List<Component> components =
            [
                new Component
                {
                    TypeTag = ComponentTypeTags.Member,
                    Value = GrpcRelationshipFactory.CreateMember(parentId).ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.Instance,
                    Value = CreateInstance(GetReferenceAssetId(instance)).ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.ParameterBindingsBehavior,
                    Value = bindings.ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.DefaultName,
                    Value = new Zalsavex.Data.Core.V1.DefaultName { Name = name }.ToByteString()
                }
            ];

            // Subclasses turn this off when the instance should show only its default name.
            if (IncludeAssignedName)
            {
                components.Add(new Component
                {
                    TypeTag = ComponentTypeTags.AssignedName,
                    Value = new Zalsavex.Data.Core.V1.AssignedName { Name = name }.ToByteString()
                });
            }

            // Subclass components go after the four fixed components and any AssignedName, and
            // before foreign properties and the descriptor's own components.
            AddComponents(components, instance);
            // Foreign properties are opt-in for instances, unlike type assets, which always
            // include them when present.
            if (instanceProperties)
            {
                AddForeignProperties(components, instance.Properties);
            }

            // The descriptor appends its own components last, after everything the converter has
            // added.
            instance.ToComponents(components);

            return new Entity
            {
                EntityId = ToEntityId(instance.ObjectId),
                Components = { components }
            };
        }

        /// <summary>
        /// Gets an optional shared library model used instead of same-model instance reference semantics.
        /// </summary>
        protected virtual StandardLibraryModel? Library => null;

        /// <summary>
        /// Gets a value indicating whether an assigned name component should be emitted.
        /// </summary>
        protected virtual bool IncludeAssignedName => true;

        /// <summary>
        /// Validates the instance before conversion.
        /// </summary>
        /// <param name="instance">The instance descriptor being converted.</param>
        protected virtual void Validate(TInstance instance)
        {
        }

        /// <summary>
        /// Determines whether the instance is complete enough to convert.
        /// </summary>
        /// <param name="instance">The instance descriptor being converted.</param>
        /// <returns><see langword="true"/> when conversion should continue.</returns>
        protected virtual bool CanConvert(TInstance instance)
        {
            return true;
        }

        /// <summary>
        /// Adds concrete-instance-specific components.
        /// </summary>
        /// <param name="components">The target component list.</param>
        /// <param name="instance">The instance descriptor being converted.</param>
        protected virtual void AddComponents(List<Component> components, TInstance instance)
        {
        }

        /// <summary>
        /// Gets the initial and assigned name of the instance.
        /// </summary>
        /// <param name="instance">The instance descriptor being converted.</param>
        /// <returns>The instance name.</returns>
        protected virtual string GetName(TInstance instance)
        {
            return instance.Name ?? string.Empty;
        }

        /// <summary>
        /// Creates a bindings behavior for the supplied reference asset.
        /// </summary>
        /// <param name="referenceAssetId">The type asset object ID.</param>
        /// <returns>A mutable bindings behavior.</returns>
        protected ParameterBindingsBehavior CreateBindingsHeader(Guid referenceAssetId)
        {
            // Declarations are read from the referenced type entity, while resolved values are
            // written to this instance entity's own ResolvedParameters component.
            ParameterBindingsBehavior result = new ParameterBindingsBehavior
            {
                Declarations = DataReferenceFactory.EntityComponent(ToEntityId(referenceAssetId), ComponentTypeTags.ParameterDeclarations),
                Resolved = DataReferenceFactory.ThisEntityComponent(ComponentTypeTags.ResolvedParameters)
            };

            StandardLibraryModel? library = Library;
            // A library that is set but not configured is treated as no library, so the
            // declarations stay as a same-model reference.
            if (library.HasValue && library.Value.IsConfigured)
            {
                result.Declarations.Model = CreateLibraryModel(library.Value);
            }

            return result;
        }

        /// <summary>
        /// Creates a literal parameter binding from an already typed protocol value.
        /// </summary>
        /// <param name="value">The literal value.</param>
        /// <returns>The literal parameter binding.</returns>
        protected static ParameterBinding Literal(Any value)
        {
            return new ParameterBinding
            {
                Value = value
            };
        }

        /// <summary>
        /// Creates a literal SI number parameter binding.
        /// </summary>
        /// <param name="meters">The literal value in meters.</param>
        /// <returns>The literal parameter binding.</returns>
        protected static ParameterBinding LiteralDouble(double meters)
        {
            return new ParameterBinding
            {
                Value = Any.Pack(new DoubleValue { Value = meters })
            };
        }

        /// <summary>
        /// Creates a binding that reads the relative elevation of a level-entity.
        /// </summary>
        /// <param name="levelEntityId">Entity identifier of the referenced level, or <see cref="Guid.Empty"/> for zero.</param>
        /// <returns>A literal zero binding for unresolved levels; otherwise a live data binding.</returns>
        protected static ParameterBinding LevelElevation(Guid levelEntityId)
        {
            // An empty level ID means the instance has no level; it binds a literal 0 so the
            // elevation parameter always has a value instead of dangling.
            if (levelEntityId == Guid.Empty)
            {
                return LiteralDouble(0);
            }

            // A live reference, so the bound value follows the level's RelativeElevation field
            // when it changes rather than copying it now.
            return new ParameterBinding
            {
                DataRef = DataReferenceFactory.EntityField(
                    ToEntityId(levelEntityId),
                    ComponentTypeTags.RelativeElevation,
                    [ComponentTypeTags.RelativeElevationField])
            };
        }

        /// <summary>
        /// Adds a planar reference component to the given host level.
        /// </summary>
        protected static void AddPlanarReference(List<Component> components, Guid levelEntityId)
        {
            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.PlanarReference,
                Value = GrpcRelationshipFactory.CreatePlanarReference(levelEntityId).ToByteString()
            });
        }

        private Zalsavex.Data.Core.V1.Instance CreateInstance(Guid referenceAssetId)
        {
            StandardLibraryModel? library = Library;
            // Same rule as CreateBindingsHeader: the Instance and its declarations must point to
            // the same model, or the type would resolve in one model and its parameters in
            // another.
            if (!library.HasValue || !library.Value.IsConfigured)
            {
                return GrpcRelationshipFactory.CreateSameModelInstance(referenceAssetId);
            }

            return new Zalsavex.Data.Core.V1.Instance
            {
                Entity = new Zalsavex.Extension.V1.EntityReference
                {
                    EntityId = ToEntityId(referenceAssetId)
                },
                Model = CreateLibraryModel(library.Value)
            };
        }

        private static Zalsavex.Extension.V1.ModelReference CreateLibraryModel(StandardLibraryModel library)
        {
            return new Zalsavex.Extension.V1.ModelReference
            {
                ModelId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(library.ModelId)),
                ModelVersion = library.ModelVersion
            };
        }

        private static ByteString ToEntityId(Guid objectId)
        {
            // All entity IDs go through this big-endian encoding so the same GUID always yields
            // the same bytes on every reference to it.
            return ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(objectId));
        }

        private static void AddForeignProperties(List<Component> components, Dictionary<string, string>? properties)
        {
            // A null dictionary adds no component; an empty one still adds an empty
            // ForeignProperties component.
            if (properties is null)
            {
                return;
            }

            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.ForeignProperties,
                Value = GrpcComponentFactory.CreateForeignProperties(properties).ToByteString()
            });
        }
    }
}
