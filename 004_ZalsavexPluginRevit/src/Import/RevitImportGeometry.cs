/*
 * Reads an imported entity's live components and turns them into the values a Revit import needs:
 * a mesh, a display colour, a 4x4 placement matrix, a category, an elevation in feet and an IFC
 * name. Prepare calls each reader and bundles the results into a RevitImportPrepared. Each reader
 * takes the first component of its type tag whose Deleted is null and parses its bytes. When that
 * component is missing or empty, the reader falls back to a neutral value, so a sparse entity
 * still yields a complete record.
 */
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.External.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Data.Style.V1;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using System;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Import;

internal static class RevitImportGeometry
{
	/// <summary>
	/// Metres-to-feet factor, the inverse of 0.3048; for example 3 m becomes about 9.8425 ft.
	/// </summary>
	public const double MetersToFeet = 3.280839895;

	public static RevitImportPrepared Prepare(Entity entity)
	{
		var components = ImportComponents.Parse(entity);
		// The success flags are dropped. A missing mesh leaves geometry null and a missing
		// category leaves Undefined, and both go into the prepared record as they are.
		var _ = TryGetMesh(entity, out var geometry);
		_ = TryGetCategory(entity, out var category);
		// Only the elevation is converted to feet here; the translation inside GetMatrix's result
		// is passed through unconverted.
		double elevationFeet = GetElevationMeters(entity) * MetersToFeet;
		return new RevitImportPrepared(
			components,
			geometry,
			GetDisplayStyle(entity),
			GetMatrix(entity),
			category,
			elevationFeet,
			GetIfcName(entity));
	}

	public static bool TryGetMesh(Entity entity, out DomainMesh? geometry)
	{
		geometry = null;
		// Components with a Deleted value are skipped, and if several live mesh components exist
		// only the first in list order is read.
		var meshComponent = entity.Components.FirstOrDefault(item =>
			item.Deleted == null &&
			item.TypeTag == ComponentTypeTags.Mesh);
		if (meshComponent?.Value == null || meshComponent.Value.IsEmpty)
		{
			return false;
		}

		var mesh = Mesh.Parser.ParseFrom(meshComponent.Value);
		if (mesh.Data == null || mesh.Data.Count == 0)
		{
			return false;
		}

		// Only the first entry of Data is converted; the result is true only when the converter
		// returns a mesh.
		geometry = GraphicsGeometryToMeshConverter.ToDomain(mesh.Data[0]);
		return geometry != null;
	}

	public static DomainBaseColor GetDisplayStyle(Entity entity)
	{
		// Mid grey, fully opaque, kept when no colour component supplies sRGB channels.
		var defaultColor = new DomainBaseColor
		{
			R = 128.0 / 255.0,
			G = 128.0 / 255.0,
			B = 128.0 / 255.0,
			Opacity = 1.0,
		};

		var colorComponent = entity.Components.FirstOrDefault(item =>
			item.Deleted == null &&
			item.TypeTag == ComponentTypeTags.Color);
		if (colorComponent?.Value != null && !colorComponent.Value.IsEmpty)
		{
			var color = Color.Parser.ParseFrom(colorComponent.Value);
			if (color.Srgb != null)
			{
				defaultColor.R = ToUnitChannel(color.Srgb.Red);
				defaultColor.G = ToUnitChannel(color.Srgb.Green);
				defaultColor.B = ToUnitChannel(color.Srgb.Blue);
			}
		}

		var opacityComponent = entity.Components.FirstOrDefault(item =>
			item.Deleted == null &&
			item.TypeTag == ComponentTypeTags.Opacity);
		// An opacity component that is present but has no bytes makes the element fully
		// transparent (0.0), while a missing one keeps 1.0; parsed values are clamped into 0..1.
		if (opacityComponent != null)
		{
			defaultColor.Opacity = opacityComponent.Value == null || opacityComponent.Value.IsEmpty
				? 0.0
				: ClampOpacity(Opacity.Parser.ParseFrom(opacityComponent.Value).Value);
		}

		return defaultColor;
	}

	public static bool TryGetCategory(Entity entity, out DomainRevitCategory category)
	{
		category = DomainRevitCategory.Undefined;
		var categoryValue = entity.Components.FirstOrDefault(item =>
			item.Deleted == null &&
			item.TypeTag == ComponentTypeTags.RevitCategoryValue);
		if (categoryValue?.Value == null || categoryValue.Value.IsEmpty)
		{
			return false;
		}

		var value = RevitCategoryValue.Parser.ParseFrom(categoryValue.Value);
		// Values the mapper does not recognise come back as Undefined, which makes the method
		// return false.
		category = DomainRevitCategoryToZalsavexMapper.ToDomain(value.Value);
		return category != DomainRevitCategory.Undefined;
	}

	public static string GetIfcName(Entity entity)
	{
		var ifcValue = entity.Components.FirstOrDefault(item =>
			item.Deleted == null &&
			item.TypeTag == ComponentTypeTags.IfcValue);
		// A missing or empty IFC component yields an empty string, never null.
		return ifcValue?.Value == null || ifcValue.Value.IsEmpty
			? string.Empty
			: IfcValue.Parser.ParseFrom(ifcValue.Value).Value.ToString();
	}

	public static double GetElevationMeters(Entity entity)
	{
		var elevation = entity.Components.FirstOrDefault(item =>
			item.Deleted == null &&
			item.TypeTag == ComponentTypeTags.RelativeElevation);
		return elevation?.Value == null || elevation.Value.IsEmpty
			? 0.0
			: RelativeElevation.Parser.ParseFrom(elevation.Value).Elevation;
	}

	/// <summary>
	/// Builds a row-major 4x4 transform with the translation in the last column. A missing isometry
	/// or translation gives the identity, and a missing rotation gives a pure translation.
	/// </summary>
	public static double[] GetMatrix(Entity entity)
	{
		var isometryComponent = entity.Components.FirstOrDefault(item =>
			item.Deleted == null &&
			item.TypeTag == ComponentTypeTags.Isometry);
		if (isometryComponent?.Value == null || isometryComponent.Value.IsEmpty)
		{
			return IdentityMatrix();
		}

		var isometry = Isometry.Parser.ParseFrom(isometryComponent.Value);
		if (isometry.Translation == null)
		{
			return IdentityMatrix();
		}

		double tx = isometry.Translation.X;
		double ty = isometry.Translation.Y;
		double tz = isometry.Translation.Z;
		double m00 = 1.0;
		double m01 = 0.0;
		double m02 = 0.0;
		double m10 = 0.0;
		double m11 = 1.0;
		double m12 = 0.0;
		double m20 = 0.0;
		double m21 = 0.0;
		double m22 = 1.0;

		if (isometry.Rotation != null)
		{
			double rx = isometry.Rotation.X;
			double ry = isometry.Rotation.Y;
			double rz = isometry.Rotation.Z;
			// The rotation is an axis-angle vector whose length is the angle in radians; lengths
			// of 1e-9 or less count as no rotation, which keeps the division below away from
			// near-zero divisors.
			double angle = Math.Sqrt((rx * rx) + (ry * ry) + (rz * rz));
			if (angle > 1e-9)
			{
				double nx = rx / angle;
				double ny = ry / angle;
				double nz = rz / angle;
				double c = Math.Cos(angle);
				double s = Math.Sin(angle);
				double d = 1.0 - c;
				// Rodrigues' formula. Example: rotation (0, 0, π/2) gives n = (0, 0, 1), c = 0, s
				// = 1, so m00 = 0, m01 = -1, m10 = 1, m11 = 0, m22 = 1, a quarter turn about Z.
				m00 = c + (nx * nx * d);
				m01 = (nx * ny * d) - (nz * s);
				m02 = (nx * nz * d) + (ny * s);
				m10 = (ny * nx * d) + (nz * s);
				m11 = c + (ny * ny * d);
				m12 = (ny * nz * d) - (nx * s);
				m20 = (nz * nx * d) - (ny * s);
				m21 = (nz * ny * d) + (nx * s);
				m22 = c + (nz * nz * d);
			}
		}

		return
		[
			m00, m01, m02, tx,
			m10, m11, m12, ty,
			m20, m21, m22, tz,
			0.0, 0.0, 0.0, 1.0,
		];
	}

	public static bool IsShellCategory(DomainRevitCategory category) =>
		category == DomainRevitCategory.OST_Floors ||
		category == DomainRevitCategory.OST_Ceilings ||
		category == DomainRevitCategory.OST_Roofs ||
		category == DomainRevitCategory.OST_Topography;

	private static double[] IdentityMatrix() =>
	[
		1.0, 0.0, 0.0, 0.0,
		0.0, 1.0, 0.0, 0.0,
		0.0, 0.0, 1.0, 0.0,
		0.0, 0.0, 0.0, 1.0,
	];

	/// <summary>
	/// Channels above 255 are capped before scaling: 128 gives about 0.502, 300 gives 1.0.
	/// </summary>
	private static double ToUnitChannel(uint value) =>
		(value <= byte.MaxValue ? (int)value : byte.MaxValue) / 255.0;

	private static double ClampOpacity(float value)
	{
		if (value < 0.0f)
		{
			return 0.0;
		}

		return value > 1.0f ? 1.0 : value;
	}
}
