/*
 * Reads one import entity's protobuf components and turns them into a RevitImportPrepared bundle:
 * mesh, display color and opacity, a 4x4 transform, a Revit category, an elevation in feet and an
 * IFC name. Each reader takes the first component with a matching type tag whose Deleted is null,
 * parses its bytes with the generated protobuf parser, and falls back to a default when the
 * component is missing or empty. Prepare calls all the readers and ignores the booleans from
 * TryGetMesh and TryGetCategory, so a prepared item can carry a null Mesh or an Unspecified
 * category.
 */
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.External.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Data.Style.V1;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Transport.V2.Converters;
using Google.Protobuf;
using System;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Import;

/// <summary>
/// Holds the values Prepare reads from one entity; only Mesh and PreparedMesh can be reassigned
/// after construction.
/// </summary>
internal sealed class RevitImportPrepared
{
    public ImportComponents Components { get; }

    public Zalsavex.Plugin.Core.Models.Domain.DomainMesh Mesh { get; set; }

    /// <summary>
    /// The constructor does not set this, so it stays null after Prepare until a caller assigns it.
    /// </summary>
    public PreparedMesh PreparedMesh { get; set; }

    public Zalsavex.Plugin.Core.Models.Domain.DomainBaseColor Style { get; }

    public double[] Matrix { get; }

    public Zalsavex.Plugin.Core.Models.Domain.DomainRevitCategory Category { get; }

    /// <summary>
    /// Already in feet: Prepare multiplies the component's elevation by MetersToFeet before passing
    /// it in.
    /// </summary>
    public double ElevationFeet { get; }

    /// <summary>
    /// Empty string, not null, when the entity has no usable IFC component.
    /// </summary>
    public string IfcName { get; }

    public RevitImportPrepared(
        ImportComponents components,
        Zalsavex.Plugin.Core.Models.Domain.DomainMesh mesh,
        Zalsavex.Plugin.Core.Models.Domain.DomainBaseColor style,
        double[] matrix,
        Zalsavex.Plugin.Core.Models.Domain.DomainRevitCategory category,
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
}

internal static class RevitImportGeometry
{
    /// <summary>
    /// Feet per meter; for example, an elevation of 3 becomes 3 * 3.280839895 ≈ 9.8425 feet.
    /// </summary>
    public const double MetersToFeet = 3.280839895;

    public static RevitImportPrepared Prepare(Entity entity)
    {
        var components = ImportComponents.Parse(entity);
        // The result is not checked, so mesh is null when no mesh component can be read.
        TryGetMesh(entity, out var mesh);

        // On failure the out value stays Unspecified or is whatever the mapper returned.
        TryGetCategory(entity, out var category);

        return new RevitImportPrepared(
            components,
            mesh,
            GetDisplayStyle(entity),
            GetMatrix(entity),
            category,
            GetElevationMeters(entity) * MetersToFeet,
            GetIfcName(entity));
    }

    public static bool TryGetMesh(Entity entity, out Zalsavex.Plugin.Core.Models.Domain.DomainMesh geometry)
    {
        geometry = null;

        // Only the first non-deleted mesh component counts; any later ones are ignored.
        var component = entity.Components.FirstOrDefault(item =>
            item.Deleted == null && item.TypeTag == ComponentTypeTags.Mesh);

        if (component?.Value is null || component.Value.IsEmpty)
        {
            return false;
        }

        // ParseFrom throws if the bytes are not a valid message; that exception is not caught
        // here.
        var transportMeshes = Zalsavex.Data.Core.V1.Mesh.Parser.ParseFrom(component.Value);

        if (transportMeshes.Data is null || transportMeshes.Data.Count == 0)
        {
            return false;
        }

        // Only the first entry of Data is converted; the method reports false if the converter
        // returns null.
        geometry = GraphicsGeometryToMeshConverter.ToDomain(transportMeshes.Data[0]);
        return geometry is not null;
    }

    public static Zalsavex.Plugin.Core.Models.Domain.DomainBaseColor GetDisplayStyle(Entity entity)
    {
        // The default is opaque mid grey, 128/255 ≈ 0.50196 on each channel, and is kept when no
        // color is given.
        var style = new Zalsavex.Plugin.Core.Models.Domain.DomainBaseColor
        {
            R = 0.5019607843137255,
            G = 0.5019607843137255,
            B = 0.5019607843137255,
            Opacity = 1,
        };

        var colorComponent = entity.Components.FirstOrDefault(item =>
            item.Deleted == null && item.TypeTag == ComponentTypeTags.Color);

        if (colorComponent?.Value is not null && !colorComponent.Value.IsEmpty)
        {
            var transportColor = Zalsavex.Data.Style.V1.Color.Parser.ParseFrom(colorComponent.Value);

            // A color message without an sRGB value leaves the grey default in place.
            if (transportColor.Srgb is not null)
            {
                style.R = ToUnitChannel(transportColor.Srgb.Red);
                style.G = ToUnitChannel(transportColor.Srgb.Green);
                style.B = ToUnitChannel(transportColor.Srgb.Blue);
            }
        }

        var opacityComponent = entity.Components.FirstOrDefault(item =>
            item.Deleted == null && item.TypeTag == ComponentTypeTags.Opacity);

        // A missing opacity component keeps opacity 1, but a present component with empty bytes
        // sets it to 0 (fully transparent).
        if (opacityComponent is not null)
        {
            style.Opacity = opacityComponent.Value is not null && !opacityComponent.Value.IsEmpty
                ? ClampOpacity(Opacity.Parser.ParseFrom(opacityComponent.Value).Value)
                : 0;
        }

        return style;
    }

    public static bool TryGetCategory(Entity entity, out Zalsavex.Plugin.Core.Models.Domain.DomainRevitCategory category)
    {
        category = Zalsavex.Plugin.Core.Models.Domain.DomainRevitCategory.Unspecified;
        var component = entity.Components.FirstOrDefault(item =>
            item.Deleted == null && item.TypeTag == ComponentTypeTags.RevitCategoryValue);

        if (component?.Value is null || component.Value.IsEmpty)
        {
            return false;
        }

        var transportCategory = RevitCategoryValue.Parser.ParseFrom(component.Value);
        // The mapper can still yield Unspecified; then the method returns false although category
        // has been assigned.
        category = DomainRevitCategoryToZalsavexMapper.ToDomain(transportCategory.Value);
        return category != Zalsavex.Plugin.Core.Models.Domain.DomainRevitCategory.Unspecified;
    }

    public static string GetIfcName(Entity entity)
    {
        var ifcComponent = entity.Components.FirstOrDefault(item =>
            item.Deleted == null && item.TypeTag == ComponentTypeTags.IfcValue);

        if (ifcComponent?.Value is null || ifcComponent.Value.IsEmpty)
        {
            return string.Empty;
        }

        var ifcValue = IfcValue.Parser.ParseFrom(ifcComponent.Value);
        // Returns the string form of the parsed Value field.
        return ifcValue.Value.ToString();
    }

    public static double GetElevationMeters(Entity entity)
    {
        var elevationComponent = entity.Components.FirstOrDefault(item =>
            item.Deleted == null && item.TypeTag == ComponentTypeTags.RelativeElevation);

        if (elevationComponent?.Value is not null && !elevationComponent.Value.IsEmpty)
        {
            // Prepare treats this value as meters when it converts it to feet.
            return RelativeElevation.Parser.ParseFrom(elevationComponent.Value).Elevation;
        }

        return 0;
    }

    /// <summary>
    /// Builds a row-major 4x4 affine matrix with the translation in the last column. With no
    /// isometry component, or one with neither a translation nor a rotation, the identity matrix
    /// is returned.
    /// </summary>
    public static double[] GetMatrix(Entity entity)
    {
        var matrixComponent = entity.Components.FirstOrDefault(item =>
            item.Deleted == null && item.TypeTag == ComponentTypeTags.Isometry);

        if (matrixComponent?.Value is null || matrixComponent.Value.IsEmpty)
        {
            return IdentityMatrix();
        }

        var isometry = Isometry.Parser.ParseFrom(matrixComponent.Value);

        if (isometry.Translation is null && isometry.Rotation is null)
        {
            return IdentityMatrix();
        }

        // A missing translation counts as zero, so a rotation-only isometry rotates about the
        // origin.
        var x = isometry.Translation?.X ?? 0d;
        var y = isometry.Translation?.Y ?? 0d;
        var z = isometry.Translation?.Z ?? 0d;

        double r00 = 1, r01 = 0, r02 = 0;
        double r10 = 0, r11 = 1, r12 = 0;
        double r20 = 0, r21 = 0, r22 = 1;

        if (isometry.Rotation is not null)
        {
            double rx = isometry.Rotation.X;
            double ry = isometry.Rotation.Y;
            double rz = isometry.Rotation.Z;
            // The rotation is an axis-angle vector: its length is the angle in radians and its
            // direction is the axis.
            var angle = Math.Sqrt(rx * rx + ry * ry + rz * rz);

            // Near-zero vectors keep the identity rotation, which also avoids dividing by zero
            // when the axis is normalized.
            if (angle > 1e-9)
            {
                var ax = rx / angle;
                var ay = ry / angle;
                var az = rz / angle;
                var cos = Math.Cos(angle);
                var sin = Math.Sin(angle);
                var oneMinusCos = 1 - cos;

                // Rodrigues' rotation formula; for example, rotation (0, 0, π/2) gives angle π/2,
                // axis z, cos 0 and sin 1, so r00 = 0, r01 = -1, r10 = 1, r11 = 0 and r22 = 1, a
                // quarter turn about z.
                r00 = cos + ax * ax * oneMinusCos;
                r01 = ax * ay * oneMinusCos - az * sin;
                r02 = ax * az * oneMinusCos + ay * sin;
                r10 = ay * ax * oneMinusCos + az * sin;
                r11 = cos + ay * ay * oneMinusCos;
                r12 = ay * az * oneMinusCos - ax * sin;
                r20 = az * ax * oneMinusCos - ay * sin;
                r21 = az * ay * oneMinusCos + ax * sin;
                r22 = cos + az * az * oneMinusCos;
            }
        }

        return new double[]
        {
            r00, r01, r02, x,
            r10, r11, r12, y,
            r20, r21, r22, z,
            0, 0, 0, 1
        };
    }

    /// <summary>
    /// Reports true for ceilings, floors, roofs and walls, and false for every other category.
    /// </summary>
    public static bool IsShellCategory(Zalsavex.Plugin.Core.Models.Domain.DomainRevitCategory category)
    {
        return category switch
        {
            Zalsavex.Plugin.Core.Models.Domain.DomainRevitCategory.Ceilings => true,
            Zalsavex.Plugin.Core.Models.Domain.DomainRevitCategory.Floors => true,
            Zalsavex.Plugin.Core.Models.Domain.DomainRevitCategory.Roofs => true,
            Zalsavex.Plugin.Core.Models.Domain.DomainRevitCategory.Walls => true,
            _ => false,
        };
    }

    /// <summary>
    /// Builds a new array on each call, so a caller can modify the result without affecting other
    /// matrices.
    /// </summary>
    static double[] IdentityMatrix()
    {
        return new double[]
        {
            1, 0, 0, 0,
            0, 1, 0, 0,
            0, 0, 1, 0,
            0, 0, 0, 1
        };
    }

    static double ToUnitChannel(uint value)
    {
        // Channels above 255 clamp to 255 before scaling; for example, 128 gives ≈ 0.50196 and 300
        // gives 1.0.
        var clampedValue = value <= 255 ? (byte)value : (byte)255;
        return clampedValue / 255.0;
    }

    static double ClampOpacity(float value)
    {
        // Limits opacity to the range 0..1; for example, -0.2 becomes 0 and 1.5 becomes 1.
        return value < 0 ? 0 : value > 1 ? 1 : value;
    }
}
