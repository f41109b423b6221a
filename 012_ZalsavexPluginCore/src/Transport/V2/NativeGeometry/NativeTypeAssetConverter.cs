using System;
using System.Collections.Generic;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Extension.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Transport.V2.NativeGeometry
{
    /// <summary>
    /// Converts Plugin SDK type asset graph descriptors to engine-native graph semantics.
    /// </summary>
    /// <typeparam name="TAsset">The type asset descriptor handled by this converter.</typeparam>
    public abstract class NativeTypeAssetConverter<TAsset>
        where TAsset : DomainObject
    {
        /// <summary>
        /// Field number of the values map inside ResolvedParameters; ResolvedParameter uses it to
        /// address a single named entry.
        /// </summary>
        private const uint ResolvedParametersValuesField = 1;

        /// <summary>
        /// Adds concrete type-specific graph components to an asset header and generic identity components.
        /// </summary>
        /// <param name="components">The target component list.</param>
        /// <param name="asset">The asset descriptor being converted.</param>
        /// <param name="assetIdBytes">The asset object identifier as big-endian bytes.</param>
        protected abstract void AddGraphComponents(List<Component> components, TAsset asset, ByteString assetIdBytes);

        /// <summary>
        /// Converts a type asset descriptor into a Zalsavex entity with native typed graph semantics.
        /// </summary>
        /// <param name="asset">The type asset descriptor to convert.</param>
        /// <param name="modelAssetId">Object identifier of the enclosing model asset; used to qualify <see cref="DomainObject.ParentObjectId"/> for protocol consumers.</param>
        /// <returns>The converted asset entity, or <see langword="null"/> when the asset is incomplete.</returns>
        public Entity? Convert(TAsset asset, Guid modelAssetId)
        {
            // Unlike instances, a type asset needs no reference ID; a missing name becomes an
            // empty string instead of a reason to reject.
            if (asset is null || asset.ObjectId == Guid.Empty || !CanConvert(asset))
            {
                return null;
            }

            string name = asset.Name ?? string.Empty;
            Guid parentId = PersistenceModelIdHelper.ToZalsavex2InstanceParentObjectId(
                asset.ParentObjectId ?? Guid.Empty,
                modelAssetId);
            // The ID is encoded once and shared, so the entity ID and every self-reference made by
            // AddGraphComponents use the same bytes.
            ByteString entityId = ToEntityId(asset.ObjectId);
            // Identity components always come first, in the order DefaultName, AssignedName,
            // Asset, Member, ahead of any type-specific graph components.
            List<Component> components = CreateIdentityComponents(name, parentId);

            AddGraphComponents(components, asset, entityId);
            AddForeignProperties(components, asset.Properties);
            asset.ToComponents(components);

            return new Entity
            {
                EntityId = entityId,
                Components = { components }
            };
        }

        /// <summary>
        /// Determines whether this converter can handle the asset descriptor.
        /// </summary>
        /// <param name="asset">The asset descriptor being converted.</param>
        /// <returns><see langword="true"/> when conversion should continue.</returns>
        protected virtual bool CanConvert(TAsset asset)
        {
            return true;
        }

        /// <summary>
        /// Creates a shape tessellation behavior for a type where the shape lives on this asset and the
        /// mesh is produced on the same asset.
        /// </summary>
        /// <param name="assetIdBytes">The asset object identifier as big-endian bytes.</param>
        /// <returns>A mutable tessellation behavior.</returns>
        protected static TessellateShapeBehavior CreateTessellateShapeBehavior(ByteString assetIdBytes)
        {
            // The mesh is written back onto the same asset that holds the shape, so the asset
            // carries both its geometry input and its output.
            return new TessellateShapeBehavior
            {
                Shape = DataReferenceFactory.EntityComponent(assetIdBytes, ComponentTypeTags.Shape),
                Output = DataReferenceFactory.EntityComponent(assetIdBytes, ComponentTypeTags.Mesh)
            };
        }

        /// <summary>
        /// Creates a data reference to a resolved concrete type parameter.
        /// </summary>
        /// <param name="assetIdBytes">The asset object identifier as big-endian bytes.</param>
        /// <param name="parameterName">Canonical parameter name.</param>
        /// <returns>A same-entity resolved parameter binding.</returns>
        protected static DataReference ResolvedParameter(ByteString assetIdBytes, string parameterName)
        {
            // Reads the value for parameterName from this asset's own ResolvedParameters map, not
            // from the declarations, so bindings see resolved values.
            return DataReferenceFactory.EntityMapValue(
                assetIdBytes,
                ComponentTypeTags.ResolvedParameters,
                ResolvedParametersValuesField,
                parameterName);
        }

        /// <summary>
        /// Creates a double-typed parameter declaration.
        /// </summary>
        /// <param name="name">Parameter key.</param>
        /// <param name="description">Human-readable description.</param>
        /// <param name="defaultValue">Default value.</param>
        /// <returns>The parameter declaration.</returns>
        protected static Zalsavex.Data.Model.V1.ParameterDeclaration DoubleDeclaration(string name, string description, double defaultValue = 0)
        {
            // Cardinality is Optional and a default is always packed, so a missing value resolves
            // to defaultValue (0 unless given).
            return new Zalsavex.Data.Model.V1.ParameterDeclaration
            {
                Name = name,
                Description = description,
                ExpectedType = new TypeSpec
                {
                    Cardinality = Field.Types.Cardinality.Optional,
                    Kind = Field.Types.Kind.TypeDouble
                },
                DefaultValue = Any.Pack(new DoubleValue
                {
                    Value = defaultValue
                })
            };
        }

        /// <summary>
        /// Creates a message-typed parameter declaration.
        /// </summary>
        /// <param name="name">Parameter key.</param>
        /// <param name="typeName">Fully qualified protobuf type name.</param>
        /// <param name="description">Human-readable description.</param>
        /// <returns>The parameter declaration.</returns>
        protected static Zalsavex.Data.Model.V1.ParameterDeclaration MessageDeclaration(string name, string typeName, string description)
        {
            // Message declarations have no default, so a missing curve or workplane has no
            // fallback value.
            return new Zalsavex.Data.Model.V1.ParameterDeclaration
            {
                Name = name,
                Description = description,
                ExpectedType = new TypeSpec
                {
                    Cardinality = Field.Types.Cardinality.Optional,
                    Kind = Field.Types.Kind.TypeMessage,
                    TypeName = typeName
                }
            };
        }

        /// <summary>
        /// Creates a literal parametric expression.
        /// </summary>
        /// <param name="value">Literal number value.</param>
        /// <returns>The parametric expression.</returns>
        protected static ParametricExpression Literal(double value)
        {
            return new ParametricExpression
            {
                Literal = value
            };
        }

        /// <summary>
        /// Creates a parametric expression that reads a data reference.
        /// </summary>
        /// <param name="dataRef">The referenced value.</param>
        /// <returns>The parametric expression.</returns>
        protected static ParametricExpression Binding(DataReference dataRef)
        {
            // The reference is cloned because a protobuf message can hold only one parent, and
            // callers reuse the same DataReference in several expressions.
            return new ParametricExpression
            {
                Binding = dataRef.Clone()
            };
        }

        private static ByteString ToEntityId(Guid objectId)
        {
            return ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(objectId));
        }

        private static List<Component> CreateIdentityComponents(string name, Guid parentId)
        {
            List<Component> components =
            [
                new Component
                {
                    TypeTag = ComponentTypeTags.DefaultName,
                    Value = new Zalsavex.Data.Core.V1.DefaultName { Name = name }.ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.AssignedName,
                    Value = new Zalsavex.Data.Core.V1.AssignedName { Name = name }.ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.Asset,
                    Value = new Asset().ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.Member,
                    Value = GrpcRelationshipFactory.CreateMember(parentId).ToByteString()
                }
            ];

            return components;
        }

        private static void AddForeignProperties(List<Component> components, Dictionary<string, string>? properties)
        {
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
