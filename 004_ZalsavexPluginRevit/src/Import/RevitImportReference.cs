/*
 * Carries per-entity state through a Revit import, extending the base entity reference with the
 * prepared data and the Revit objects created for it. Most members start null or false and are
 * filled in by later import steps. The list properties are created once, and only their contents
 * change.
 */
using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Api.V1;

namespace Zalsavex.Plugin.Revit.Import;

internal sealed class RevitImportReference : DesignAppEntityReference
{
	public RevitImportReference(Entity entity)
		: base(entity)
	{
	}

	public RevitImportPrepared? Data { get; set; }

	public DirectShapeType? ShapeType { get; set; }

	public Element? Element { get; set; }

	public ElementId? CategoryId { get; set; }

	public List<(RevitImportPrepared Data, PreparedMesh Mesh)> ShellMeshes { get; } = [];

	public string? DefinitionName { get; set; }

	public bool IsShellAsset { get; set; }

	public bool HasTypeGeometry { get; set; }

	public bool MeshConsumed { get; set; }

	public List<(Guid TargetEntityId, Transform Placement)> PendingPlacements { get; } = [];

	public List<IList<GeometryObject>> TypeGeometry { get; } = [];

	public List<(RevitImportReference Host, Transform Placement)> NestedHosts { get; } = [];

	public bool HasShellInstances { get; set; }
}
