using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Extension.V1;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Transport.V2;

/// <summary>
/// Helper class for building v2 DataReference messages that point to entity components and their fields.
/// </summary>
internal static class DataReferenceFactory
{
    // ---------- ThisEntity-based references ----------

    /// <summary>
    /// Creates a data reference to a component value on the current entity.
    /// </summary>
    /// <param name="componentTypeTag">The component type tag to reference.</param>
    /// <returns>A data reference pointing to the specified component on the current entity.</returns>
    public static DataReference ThisEntityComponent(int componentTypeTag)
    {
        // The empty ThisEntity marker, rather than an entity id, is what makes the reference
        // resolve against whichever entity owns it, so the same message can be reused on many
        // entities.
        return new DataReference
        {
            ThisEntity = new Empty(),
            ComponentId = componentTypeTag
        };
    }

    /// <summary>
    /// Creates a data reference to a specific field within a component on the current entity.
    /// </summary>
    /// <param name="componentTypeTag">The component type tag.</param>
    /// <param name="fieldNumbers">The field numbers path to the target field.</param>
    public static DataReference ThisEntityField(int componentTypeTag, params uint[] fieldNumbers)
    {
        var dataRef = ThisEntityComponent(componentTypeTag);
        // Each field number becomes one path segment in the order given; with no numbers the path
        // is empty and the reference still points at the whole component.
        dataRef.Path = CreateFieldPath(fieldNumbers);
        return dataRef;
    }

    /// <summary>
    /// Creates a data reference to a map entry on the current entity.
    /// </summary>
    /// <param name="componentTypeTag">The component type tag.</param>
    /// <param name="mapFieldNumber">The field number of the map inside the component.</param>
    /// <param name="key">The string map key.</param>
    public static DataReference ThisEntityMapValue(int componentTypeTag, uint mapFieldNumber, string key)
    {
        var dataRef = ThisEntityComponent(componentTypeTag);
        dataRef.Path = new FieldPath
        {
            Segments =
            {
                new PathSegment
                {
                    // A map entry is addressed by a single segment that carries both the map field
                    // and the key, not by two separate segments.
                    Field = mapFieldNumber,
                    StringKey = key
                }
            }
        };
        return dataRef;
    }

    // ---------- Specific Entity-based references ----------

    /// <summary>
    /// Creates a data reference to a component value on a specific entity in the model.
    /// </summary>
    /// <param name="entityIdBytes">The entity ID as ByteString.</param>
    /// <param name="componentTypeTag">The component type tag.</param>
    public static DataReference EntityComponent(ByteString entityIdBytes, int componentTypeTag)
    {
        // The entity id is passed through as given; an empty ByteString is not rejected here.
        return new DataReference
        {
            EntityId = entityIdBytes,
            ComponentId = componentTypeTag
        };
    }

    /// <summary>
    /// Creates a data reference to a specific field within a component on a specific entity.
    /// </summary>
    /// <param name="entityIdBytes">The entity ID as ByteString.</param>
    /// <param name="componentTypeTag">The component type tag.</param>
    /// <param name="fieldNumbers">The field numbers path to the target field.</param>
    public static DataReference EntityField(ByteString entityIdBytes, int componentTypeTag, params uint[] fieldNumbers)
    {
        var dataRef = EntityComponent(entityIdBytes, componentTypeTag);
        dataRef.Path = CreateFieldPath(fieldNumbers);
        return dataRef;
    }

    /// <summary>
    /// Creates a data reference to a map entry on a specific entity.
    /// </summary>
    /// <param name="entityIdBytes">The entity ID as ByteString.</param>
    /// <param name="componentTypeTag">The component type tag.</param>
    /// <param name="mapFieldNumber">The field number of the map inside the component.</param>
    /// <param name="key">The string map key.</param>
    public static DataReference EntityMapValue(ByteString entityIdBytes, int componentTypeTag, uint mapFieldNumber, string key)
    {
        var dataRef = EntityComponent(entityIdBytes, componentTypeTag);
        dataRef.Path = new FieldPath
        {
            Segments =
            {
                new PathSegment
                {
                    Field = mapFieldNumber,
                    StringKey = key
                }
            }
        };
        return dataRef;
    }

    /// <summary>
    /// Creates a data reference to a map entry on the current entity using a uint64 key.
    /// </summary>
    public static DataReference ThisEntityMapUintValue(int componentTypeTag, uint mapFieldNumber, uint key)
    {
        var dataRef = ThisEntityComponent(componentTypeTag);
        dataRef.Path = CreateUintKeyPath(mapFieldNumber, key);
        return dataRef;
    }

    /// <summary>
    /// Creates a data reference to a map entry on a specific entity using a uint64 key.
    /// </summary>
    public static DataReference EntityMapUintValue(ByteString entityIdBytes, int componentTypeTag, uint mapFieldNumber, uint key)
    {
        var dataRef = EntityComponent(entityIdBytes, componentTypeTag);
        dataRef.Path = CreateUintKeyPath(mapFieldNumber, key);
        return dataRef;
    }

    // ---------- Private helpers ----------

    private static FieldPath CreateFieldPath(IReadOnlyList<uint> fieldNumbers)
    {
        var path = new FieldPath();
        // Order matters: the first number selects a field of the component and each later number
        // selects a field inside the previous one.
        foreach (var fieldNum in fieldNumbers)
        {
            path.Segments.Add(new PathSegment { Field = fieldNum });
        }
        return path;
    }

    private static FieldPath CreateUintKeyPath(uint mapFieldNumber, uint key)
    {
        return new FieldPath
        {
            Segments =
            {
                new PathSegment
                {
                    // The key is a uint but is stored in the UintKey segment, so only keys up to
                    // uint.MaxValue can be expressed through these helpers.
                    Field = mapFieldNumber,
                    UintKey = key
                }
            }
        };
    }
}
