/*
 * Extracts from an entity's components what the import scheduler needs: group membership, bound
 * levels, host surface, join participants, instance target and import kind. Parse reads the
 * behaviours it needs itself and hands every other live component to
 * ComponentsParser.ApplyComponent. Only references within the entity's own model yield ids, and
 * empty ids are dropped throughout.
 */
using Zalsavex.Data.Model.V1;
using Zalsavex.Extension.V1;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Utilities;

namespace Zalsavex.Plugin.Core.Import;

public class ImportComponents : ParsedComponents
{
    /// <summary>
    /// These are keys looked up in a parameter bindings map; a data-reference binding under either
    /// one names a level.
    /// </summary>
    public const string BaseLevelElevationParameter = "base_level_elev";
    public const string TopLevelElevationParameter = "top_level_elev";

    public List<Guid> LevelIds { get; } = new List<Guid>();
    public List<Guid> JoinParticipantIds { get; } = new List<Guid>();

    public Guid EntityId { get; private set; }
    public bool HasMember { get; private set; }
    public Guid HostSurfaceId { get; private set; }
    public bool IsRoot => EntityId == PersistenceModelIdHelper.SentinelEntityId;
    public bool IsInstance => Instance is not null;
    public Guid InstanceEntityId => ComponentsParser.ParseGuid(Instance?.Entity?.EntityId);

    public Guid InstanceModelId => ComponentsParser.ParseGuid(Instance?.Model?.ModelId);
    public int InstanceModelVersion => Instance?.Model?.ModelVersion ?? 0;

    /// <summary>
    /// Checks run in priority order. For example, an entity that has a level and is also an
    /// instance resolves to Level, and the sentinel id resolves to Root.
    /// </summary>
    public EntityImportKind Kind
    {
        get
        {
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

            return HasMesh ? EntityImportKind.Mesh : EntityImportKind.Unknown;
        }
    }

    /// <summary>
    /// Deleted components are ignored. A Member component sets HasMember and still goes on to
    /// ApplyComponent, while the three behaviours are consumed here and not passed on. With no
    /// components only EntityId is set, and a later HostedBehavior overwrites an earlier host
    /// surface.
    /// </summary>
    public static ImportComponents Parse(Api.V1.Entity entity)
    {
        ImportComponents scan = new()
        {
            EntityId = ComponentsParser.ParseGuid(entity.EntityId),
        };
        if (entity.Components is null)
        {
            return scan;
        }

        foreach (Api.V1.Component component in entity.Components)
        {
            if (component.Deleted is not null)
            {
                continue;
            }

            if (component.TypeTag == ComponentTypeTags.Member)
            {
                scan.HasMember = true;
            }
            else if (component.TypeTag == ComponentTypeTags.ParameterBindingsBehavior)
            {
                scan.ReadLevelBindings(ComponentsParser.ParseMessage(component, ParameterBindingsBehavior.Parser));
                continue;
            }
            else if (component.TypeTag == ComponentTypeTags.HostedBehavior)
            {
                scan.HostSurfaceId = GetEntityId(ComponentsParser.ParseMessage(component, HostedBehavior.Parser)?.HostSurface);
                continue;
            }
            else if (component.TypeTag == ComponentTypeTags.JoinBehavior)
            {
                scan.ReadJoinParticipants(ComponentsParser.ParseMessage(component, JoinBehavior.Parser));
                continue;
            }

            ComponentsParser.ApplyComponent(scan, component);
        }

        return scan;
    }

    /// <summary>
    /// Returns Guid.Empty unless the reference targets an entity id with no model id set. A
    /// reference naming any model yields Empty and so adds no dependency.
    /// </summary>
    public static Guid GetEntityId(DataReference? reference)
    {
        if (reference is null || reference.TargetCase != DataReference.TargetOneofCase.EntityId)
        {
            return Guid.Empty;
        }

        if (reference.Model is not null && !reference.Model.ModelId.IsEmpty)
        {
            return Guid.Empty;
        }

        return ComponentsParser.ParseGuid(reference.EntityId);
    }

    private void ReadLevelBindings(ParameterBindingsBehavior? behavior)
    {
        if (behavior is null)
        {
            return;
        }

        AddLevelBinding(behavior, BaseLevelElevationParameter);
        AddLevelBinding(behavior, TopLevelElevationParameter);
    }

    /// <summary>
    /// Example: base and top elevations bound to the same level add one id, because AddId drops
    /// duplicates.
    /// </summary>
    private void AddLevelBinding(ParameterBindingsBehavior behavior, string parameter)
    {
        if (!behavior.Bindings.TryGetValue(parameter, out ParameterBinding? binding)
            || binding.SourceCase != ParameterBinding.SourceOneofCase.DataRef)
        {
            return;
        }

        AddId(LevelIds, GetEntityId(binding.DataRef));
    }

    /// <summary>
    /// Each participant contributes up to four ids: curve, width, coordinate system and shape.
    /// </summary>
    private void ReadJoinParticipants(JoinBehavior? behavior)
    {
        if (behavior is null)
        {
            return;
        }

        foreach (JoinParticipant participant in behavior.Participants)
        {
            AddId(JoinParticipantIds, GetEntityId(participant.Curve));
            AddId(JoinParticipantIds, GetEntityId(participant.Width));
            AddId(JoinParticipantIds, GetEntityId(participant.CoordinateSystem));
            AddId(JoinParticipantIds, GetEntityId(participant.Shape));
        }
    }

    /// <summary>
    /// Keeps first-seen order; Contains is a linear scan.
    /// </summary>
    private static void AddId(List<Guid> ids, Guid id)
    {
        if (id != Guid.Empty && !ids.Contains(id))
        {
            ids.Add(id);
        }
    }
}
