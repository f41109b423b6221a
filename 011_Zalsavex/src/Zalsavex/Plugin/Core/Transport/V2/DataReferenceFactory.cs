/*
 * Builds DataReference messages that point at a whole component, or at a field or map entry inside
 * it. The target is either the ThisEntity marker (set to an Empty message) or another entity given
 * by its id bytes. Each public method starts from one of two base builders, ThisEntityComponent or
 * EntityComponent. For field and map targets it then sets Path, so the ThisEntity and EntityId
 * variants differ only in which base they call.
 */
using System.Collections.Generic;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Extension.V1;

namespace Zalsavex.Plugin.Core.Transport.V2
{
    internal static class DataReferenceFactory
    {
        /// <summary>
        /// No Path is set, so the reference addresses the whole component whose tag is passed in.
        /// </summary>
        public static DataReference ThisEntityComponent(int componentTypeTag)
        {
            return new DataReference
            {
                ThisEntity = new Empty(),
                ComponentId = componentTypeTag,
            };
        }

        /// <summary>
        /// Each field number becomes one path segment, in argument order: ThisEntityField(tag, 3,
        /// 1) yields segments [3, 1]. With no field numbers, Path is still set but has zero
        /// segments.
        /// </summary>
        public static DataReference ThisEntityField(int componentTypeTag, params uint[] fieldNumbers)
        {
            var reference = ThisEntityComponent(componentTypeTag);
            reference.Path = CreateFieldPath(fieldNumbers);
            return reference;
        }

        /// <summary>
        /// Builds a single segment that carries both the map field number and a string key, so it
        /// selects one entry of a string-keyed map rather than a whole field.
        /// </summary>
        public static DataReference ThisEntityMapValue(int componentTypeTag, uint mapFieldNumber, string key)
        {
            var reference = ThisEntityComponent(componentTypeTag);
            reference.Path = new FieldPath
            {
                Segments =
                {
                    new PathSegment
                    {
                        Field = mapFieldNumber,
                        StringKey = key,
                    },
                },
            };
            return reference;
        }

        /// <summary>
        /// The id bytes are stored as given; nothing checks that they are non-empty.
        /// </summary>
        public static DataReference EntityComponent(ByteString entityIdBytes, int componentTypeTag)
        {
            return new DataReference
            {
                EntityId = entityIdBytes,
                ComponentId = componentTypeTag,
            };
        }

        public static DataReference EntityField(ByteString entityIdBytes, int componentTypeTag, params uint[] fieldNumbers)
        {
            var reference = EntityComponent(entityIdBytes, componentTypeTag);
            reference.Path = CreateFieldPath(fieldNumbers);
            return reference;
        }

        public static DataReference EntityMapValue(ByteString entityIdBytes, int componentTypeTag, uint mapFieldNumber, string key)
        {
            var reference = EntityComponent(entityIdBytes, componentTypeTag);
            reference.Path = new FieldPath
            {
                Segments =
                {
                    new PathSegment
                    {
                        Field = mapFieldNumber,
                        StringKey = key,
                    },
                },
            };
            return reference;
        }

        /// <summary>
        /// Same shape as ThisEntityMapValue, but the segment sets UintKey for maps with unsigned
        /// integer keys.
        /// </summary>
        public static DataReference ThisEntityMapUintValue(int componentTypeTag, uint mapFieldNumber, uint key)
        {
            var reference = ThisEntityComponent(componentTypeTag);
            reference.Path = CreateUintKeyPath(mapFieldNumber, key);
            return reference;
        }

        public static DataReference EntityMapUintValue(
            ByteString entityIdBytes,
            int componentTypeTag,
            uint mapFieldNumber,
            uint key)
        {
            var reference = EntityComponent(entityIdBytes, componentTypeTag);
            reference.Path = CreateUintKeyPath(mapFieldNumber, key);
            return reference;
        }

        /// <summary>
        /// Accepts the params arrays from the public methods directly; passing an explicit null
        /// array throws when the foreach enumerates it.
        /// </summary>
        private static FieldPath CreateFieldPath(IReadOnlyList<uint> fieldNumbers)
        {
            var path = new FieldPath();
            foreach (var fieldNumber in fieldNumbers)
            {
                path.Segments.Add(new PathSegment
                {
                    Field = fieldNumber,
                });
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
                        Field = mapFieldNumber,
                        UintKey = key,
                    },
                },
            };
        }
    }
}
