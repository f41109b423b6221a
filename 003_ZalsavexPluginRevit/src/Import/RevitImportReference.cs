/*
 * Holds the per-entity state used while importing into Revit: the prepared data, the Revit shape
 * type, element and category, and flags about shell and type geometry. The lists start empty and
 * are never replaced, so callers only add to them.
 */
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Import;
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Import;

internal sealed class RevitImportReference : DesignAppEntityReference
{
    public RevitImportPrepared Data { get; set; }

    public DirectShapeType ShapeType { get; set; }

    public Element Element { get; set; }

    public ElementId CategoryId { get; set; }

    public string DefinitionName { get; set; }

    public bool IsShellAsset { get; set; }

    public bool HasTypeGeometry { get; set; }

    public bool MeshConsumed { get; set; }

    public bool HasShellInstances { get; set; }

    /// <summary>
    /// Pairs each prepared item with its prepared mesh.
    /// </summary>
    public List<(RevitImportPrepared Item, PreparedMesh Mesh)> ShellMeshes { get; } = new();

    public List<(Guid ExportInstanceId, Transform Transform)> PendingPlacements { get; } = new();

    public List<IList<GeometryObject>> TypeGeometry { get; } = new();

    /// <summary>
    /// Host references, each with a transform relative to its host.
    /// </summary>
    public List<(RevitImportReference Host, Transform Relative)> NestedHosts { get; } = new();

    public RevitImportReference(Entity entity)
        : base(entity)
    {
    }
}
