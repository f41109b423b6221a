/*
 * Holds the per-entity import values built by RevitImportGeometry.Prepare. Every member is fixed
 * at construction except Mesh and PreparedMesh, which stay settable so a later step can replace or
 * attach geometry.
 */
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Import;

internal sealed class RevitImportPrepared
{
	public RevitImportPrepared(
		ImportComponents components,
		DomainMesh? mesh,
		DomainBaseColor style,
		double[] matrix,
		DomainRevitCategory category,
		double elevationFeet,
		string ifcName)
	{
		Components = components;
		Mesh = mesh;
		Style = style;
		Matrix = matrix;
		Category = category;
		ElevationFeet = elevationFeet;
		IfcName = ifcName;
	}

	public ImportComponents Components { get; }

	/// <summary>
	/// Null when the entity had no usable mesh component.
	/// </summary>
	public DomainMesh? Mesh { get; set; }

	public PreparedMesh? PreparedMesh { get; set; }

	public DomainBaseColor Style { get; }

	public double[] Matrix { get; }

	public DomainRevitCategory Category { get; }

	public double ElevationFeet { get; }

	public string IfcName { get; }
}
