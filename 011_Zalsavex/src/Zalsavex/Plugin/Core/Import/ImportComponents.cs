/*
 * Reads one entity's components into the ids the scheduler turns into dependencies, and into the
 * single import kind passed to the bridge. Parse skips deleted components and extracts level
 * bindings, the host surface and join participants itself. It sets HasMember on member components
 * and hands every other component, member ones included, to ComponentsParser.ApplyComponent. Ids
 * pass through GetEntityId, so references into another model yield no id. Instance data and flags
 * such as HasLevel, IsAsset and HasMesh come from the base type.
 */
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Utilities;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Import
{
    public class ImportComponents : ParsedComponents
    {
        /// <summary>
        /// Parameter names whose data-reference bindings are read as level ids.
        /// </summary>
        public const string BaseLevelElevationParameter = "base_level_elev";
        public const string TopLevelElevationParameter = "top_level_elev";

        public Guid EntityId { get; private set; }
        public List<Guid> LevelIds { get; } = new List<Guid>();
        public bool HasMember { get; private set; } = false;
        public Guid HostSurfaceId { get; private set; } = Guid.Empty;
        public List<Guid> JoinParticipantIds { get; } = new List<Guid>();
        /// <summary>
        /// The sentinel id marks the root entity, which Kind reports ahead of everything else.
        /// </summary>
        public bool IsRoot => EntityId == PersistenceModelIdHelper.SentinelEntityId;
        public bool IsInstance => Instance is not null;
        public Guid InstanceEntityId => ComponentsParser.ParseGuid(Instance?.Entity?.EntityId);
        public Guid InstanceModelId => ComponentsParser.ParseGuid(Instance?.Model?.ModelId);
        /// <summary>
        /// Yields 0 when the instance or its model reference is missing.
        /// </summary>
        public int InstanceModelVersion => Instance?.Model?.ModelVersion ?? 0;

        public EntityImportKind Kind
        {
            get
            {
                // The checks run in a fixed order and the first match wins. An entity with both
                // instance data and a mesh is an Instance, and the root is Root whatever else it
                // has.
                if (IsRoot)
                {
                    return EntityImportKind.Root;
                }

                if (HasLevel)
                {
                    return EntityImportKind.Level;
                }

                if (IsInstance)
                {
                    return EntityImportKind.Instance;
                }

                if (IsAsset)
                {
                    return EntityImportKind.Asset;
                }

                return HasMesh
                    ? EntityImportKind.Mesh
                    : EntityImportKind.Unknown;
            }
        }

        public static ImportComponents Parse(Zalsavex.Api.V1.Entity entity)
        {
            var parsed = new ImportComponents
            {
                EntityId = ComponentsParser.ParseGuid(entity.EntityId),
            };

            // With no components, only EntityId is set.
            if (entity.Components is null)
            {
                return parsed;
            }

            foreach (var component in entity.Components)
            {
                if (component.Deleted is not null)
                {
                    continue;
                }

                // There is no continue in this branch, so member components also reach
                // ApplyComponent below.
                if (component.TypeTag == ComponentTypeTags.Member)
                {
                    parsed.HasMember = true;
                }
                else if (component.TypeTag == ComponentTypeTags.ParameterBindingsBehavior)
                {
                    var behavior = ComponentsParser.ParseMessage(component, ParameterBindingsBehavior.Parser);
                    parsed.ReadLevelBindings(behavior);
                    continue;
                }
                else if (component.TypeTag == ComponentTypeTags.HostedBehavior)
                {
                    var behavior = ComponentsParser.ParseMessage(component, HostedBehavior.Parser);
                    // A later hosted component overwrites an earlier one's surface id, and a null
                    // behavior yields Guid.Empty.
                    parsed.HostSurfaceId = GetEntityId(behavior?.HostSurface);
                    continue;
                }
                else if (component.TypeTag == ComponentTypeTags.JoinBehavior)
                {
                    var behavior = ComponentsParser.ParseMessage(component, JoinBehavior.Parser);
                    parsed.ReadJoinParticipants(behavior);
                    continue;
                }

                ComponentsParser.ApplyComponent(parsed, component);
            }

            return parsed;
        }

        public static Guid GetEntityId(Zalsavex.Extension.V1.DataReference reference)
        {
            // A null reference, or one targeting anything other than an entity id, gives
            // Guid.Empty.
            if (reference?.TargetCase != Zalsavex.Extension.V1.DataReference.TargetOneofCase.EntityId)
            {
                return Guid.Empty;
            }

            // A non-empty model id puts the target in another model, so it yields Guid.Empty here;
            // instance data carries its own model id separately.
            if (reference.Model is not null && !reference.Model.ModelId.IsEmpty)
            {
                return Guid.Empty;
            }

            return ComponentsParser.ParseGuid(reference.EntityId);
        }

        private void ReadLevelBindings(ParameterBindingsBehavior behavior)
        {
            if (behavior is null)
            {
                return;
            }

            AddLevelBinding(behavior, BaseLevelElevationParameter);
            AddLevelBinding(behavior, TopLevelElevationParameter);
        }

        private void AddLevelBinding(ParameterBindingsBehavior behavior, string parameter)
        {
            // Missing bindings and sources other than a data reference contribute nothing.
            if (!behavior.Bindings.TryGetValue(parameter, out var binding)
                || binding.SourceCase != ParameterBinding.SourceOneofCase.DataRef)
            {
                return;
            }

            AddId(LevelIds, GetEntityId(binding.DataRef));
        }

        private void ReadJoinParticipants(JoinBehavior behavior)
        {
            if (behavior is null)
            {
                return;
            }

            // Each participant can add up to four ids: curve, width, coordinate system and shape.
            foreach (var participant in behavior.Participants)
            {
                AddId(JoinParticipantIds, GetEntityId(participant.Curve));
                AddId(JoinParticipantIds, GetEntityId(participant.Width));
                AddId(JoinParticipantIds, GetEntityId(participant.CoordinateSystem));
                AddId(JoinParticipantIds, GetEntityId(participant.Shape));
            }
        }

        private static void AddId(List<Guid> ids, Guid id)
        {
            // Keeps the list free of Guid.Empty and duplicates; Contains is a linear scan.
            if (id != Guid.Empty && !ids.Contains(id))
            {
                ids.Add(id);
            }
        }
    }
}
