using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Import;

using RhinoMesh = Rhino.Geometry.Mesh;
using RhinoObjectAttributes = Rhino.DocObjects.ObjectAttributes;
using RhinoTransform = Rhino.Geometry.Transform;

namespace Zalsavex.Plugin.Rhino.Import;

/// <summary>
/// Tracked entity together with its prepared creation input and the
/// receiver state.
/// </summary>
internal sealed class RhinoImportReference : DesignAppEntityReference
{
    public RhinoImportReference(Entity entity) : base(entity)
    {
    }

    /// <summary>
    /// Prepared creation input (unit-space mesh, matrix, style context).
    /// </summary>
    public RhinoImportPrepared? Data { get; set; }

    /// <summary>
    /// Instance-definition model entity id; equal ids share one definition.
    /// </summary>
    public Guid DefinitionId { get; set; }

    /// <summary>
    /// Zero-based definition slot of this reference; -1 until assigned.
    /// </summary>
    public int DefinitionIndex { get; set; } = -1;

    /// <summary>
    /// Document instance definition name.
    /// </summary>
    public string DefinitionName { get; set; } = string.Empty;

    /// <summary>
    /// Document object id of this entity once created.
    /// </summary>
    public Guid ObjectId { get; set; }

    /// <summary>
    /// Whether the payload mesh was placed as a document object.
    /// </summary>
    public bool IsDocumentMesh { get; set; }

    /// <summary>
    /// Whether the entity itself is a shell asset (ceiling, floor, roof, wall).
    /// </summary>
    public bool IsShellAsset { get; set; }

    /// <summary>
    /// Hosts of nested shell children, with the child placement and the top host.
    /// </summary>
    public List<(RhinoImportReference Host, RhinoTransform Placement, RhinoImportReference TopHost)> NestedHosts { get; }
        = new List<(RhinoImportReference, RhinoTransform, RhinoImportReference)>();

    /// <summary>
    /// Shell meshes with their object attributes.
    /// </summary>
    public List<(RhinoMesh Mesh, RhinoObjectAttributes Attributes)> ShellMeshes { get; }
        = new List<(RhinoMesh, RhinoObjectAttributes)>();

    /// <summary>
    /// Whether the payload mesh has been consumed.
    /// </summary>
    public bool MeshConsumed { get; set; }

    /// <summary>
    /// Whether the entity has shell instances.
    /// </summary>
    public bool HasShellInstances { get; set; }

    /// <summary>
    /// Nested child placements queued for this host.
    /// </summary>
    public List<(RhinoImportReference Child, RhinoTransform Placement, RhinoImportReference TopHost)> PendingChildren { get; }
        = new List<(RhinoImportReference, RhinoTransform, RhinoImportReference)>();

    /// <summary>
    /// Whether the entity is skipped.
    /// </summary>
    public bool SkipDefinition { get; set; }

    /// <summary>
    /// Placements queued by definition id.
    /// </summary>
    public List<(Guid DefinitionId, RhinoTransform Placement)> PendingPlacements { get; }
        = new List<(Guid, RhinoTransform)>();
}
