/*
 * Turns one import entity into creation input without touching the Rhino document. Prepare reads
 * the entity's components by type tag, each through First, which takes the first non-deleted
 * match. The isometry becomes a row-major 4x4 matrix, and the first mesh payload is placed with
 * that matrix and scaled into a RhinoCommon mesh. Color, opacity, category and IFC name are read
 * with fallbacks. Missing components yield a null mesh, an identity matrix, the default color, an
 * Unspecified category or an empty name, all gathered into RhinoImportPrepared.
 */
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.External.V1;
using Zalsavex.Data.Style.V1;
using Zalsavex.Plugin.Core.Import;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.V2;
using Zalsavex.Plugin.Core.Transport.V2.Converters;

using RhinoMesh = Rhino.Geometry.Mesh;
using RhinoPoint3d = Rhino.Geometry.Point3d;
using RhinoMeshFace = Rhino.Geometry.MeshFace;
using Mesh = Zalsavex.Data.Core.V1.Mesh;

namespace Zalsavex.Plugin.Rhino.Import;

/// <summary>
/// Prepares an entity payload for creation without touching the document.
/// </summary>
/// <remarks>
/// Matrices are stored row-major: column three carries the translation.
/// </remarks>
internal static class RhinoImportGeometry
{
    /// <summary>
    /// Prepares the creation input of one import entity.
    /// </summary>
    public static RhinoImportPrepared Prepare(Entity entity, double unitScale)
    {
        var components = ImportComponents.Parse(entity);
        // The success flag is ignored; a failed build simply leaves the mesh null in the prepared
        // result.
        TryGetMesh(entity, unitScale, out RhinoMesh? mesh);
        TryGetCategory(entity, out DomainRevitCategory category);

        return new RhinoImportPrepared(
            components,
            mesh,
            GetBaseColor(entity),
            GetMatrix(entity),
            category,
            GetIfcName(entity));
    }

    /// <summary>
    /// Whether the category is a shell asset (ceiling, floor, roof or wall).
    /// </summary>
    public static bool IsShellCategory(DomainRevitCategory category)
    {
        return category is DomainRevitCategory.Ceilings
            or DomainRevitCategory.Floors
            or DomainRevitCategory.Roofs
            or DomainRevitCategory.Walls;
    }

    private static bool TryGetMesh(Entity entity, double unitScale, out RhinoMesh? mesh)
    {
        mesh = null;

        Component? component = First(entity, ComponentTypeTags.Mesh);
        if (component?.Value is null || component.Value.IsEmpty)
            return false;

        Mesh proto = Mesh.Parser.ParseFrom(component.Value);
        // Only the first geometry entry of the parsed mesh is converted; any further entries are
        // ignored.
        if (proto.Data is null || proto.Data.Count == 0)
            return false;

        DomainMesh? domain = GraphicsGeometryToMeshConverter.ToDomain(proto.Data[0]);
        if (domain is null)
            return false;

        // The placement matrix is baked into the vertices here, so the returned mesh is already in
        // placed, scaled coordinates.
        mesh = BuildMesh(domain, GetMatrix(entity), unitScale);
        return mesh is not null;
    }

    private static RhinoMesh? BuildMesh(DomainMesh geometry, double[] matrix, double unitScale)
    {
        IReadOnlyList<double>? vertices = geometry.Vertices;
        IReadOnlyList<int>? faces = geometry.Faces;
        // A usable mesh needs at least one vertex triple, one four-int face record and the twelve
        // affine entries that ApplyMatrix reads.
        if (vertices is null || faces is null || vertices.Count < 3 || faces.Count < 4 || matrix.Length < 12)
            return null;

        // Vertices are flat x,y,z triples; integer division drops a trailing partial triple, so 7
        // values give 2 vertices.
        int vertexCount = vertices.Count / 3;
        var points = new RhinoPoint3d[vertexCount];
        for (int i = 0; i < vertexCount; i++)
        {
            int offset = i * 3;
            (double x, double y, double z) = ApplyMatrix(
                matrix,
                vertices[offset],
                vertices[offset + 1],
                vertices[offset + 2]);

            // Scaling follows the placement, so the translation is scaled too: translation (1,2,3)
            // on the origin with unitScale 0.001 gives (0.001,0.002,0.003).
            points[i] = new RhinoPoint3d(x * unitScale, y * unitScale, z * unitScale);
        }

        var faceList = new List<RhinoMeshFace>(faces.Count / 4);
        // Faces are fixed four-int records: a corner count followed by three vertex indices, so
        // 3,0,1,2 is the triangle 0-1-2; the loop condition ignores a trailing partial record.
        for (int i = 0; i + 3 < faces.Count; i += 4)
        {
            // A record whose count is not 3 is skipped as a whole four-int step.
            if (faces[i] != 3)
                continue;

            int a = faces[i + 1];
            int b = faces[i + 2];
            int c = faces[i + 3];
            // An out-of-range index would make an invalid Rhino face, so that triangle is dropped
            // instead of failing the whole mesh.
            if (a < 0 || b < 0 || c < 0 || a >= vertexCount || b >= vertexCount || c >= vertexCount)
                continue;

            // Degenerate triangles with a repeated index have no area and are dropped.
            if (a == b || b == c || a == c)
                continue;

            faceList.Add(new RhinoMeshFace(a, b, c));
        }

        // If every record was rejected, the entity gets no mesh rather than an empty one.
        if (faceList.Count == 0)
            return null;

        var mesh = new RhinoMesh
        {
            Vertices = { UseDoublePrecisionVertices = true }
        };
        mesh.Vertices.AddVertices(points);
        mesh.Faces.AddFaces(faceList);
        // Compact runs before the normal computations so the normals are derived from the final
        // vertex and face lists.
        mesh.Compact();
        mesh.Normals.ComputeNormals();
        mesh.FaceNormals.ComputeFaceNormals();
        return mesh;
    }

    private static DomainBaseColor GetBaseColor(Entity entity)
    {
        // These defaults stay when there is no color component or no sRGB value; opacity defaults
        // to fully opaque.
        var result = new DomainBaseColor
        {
            R = 0.5019607843137255,
            G = 0.5019607843137255,
            B = 0.5019607843137255,
            Opacity = 1d
        };

        Component? colorComponent = First(entity, ComponentTypeTags.Color);
        if (colorComponent?.Value is not null && !colorComponent.Value.IsEmpty)
        {
            Color color = Color.Parser.ParseFrom(colorComponent.Value);
            if (color.Srgb is not null)
            {
                result.R = ToUnitChannel(color.Srgb.Red);
                result.G = ToUnitChannel(color.Srgb.Green);
                result.B = ToUnitChannel(color.Srgb.Blue);
            }
        }

        Component? opacityComponent = First(entity, ComponentTypeTags.Opacity);
        // An opacity component changes the default only when it is present; an empty value on a
        // present component means fully transparent.
        if (opacityComponent is not null)
        {
            if (opacityComponent.Value is null || opacityComponent.Value.IsEmpty)
            {
                result.Opacity = 0d;
            }
            else
            {
                float opacity = Opacity.Parser.ParseFrom(opacityComponent.Value).Value;
                // The value is clamped to 0..1, so 1.5 becomes 1 and -0.2 becomes 0.
                result.Opacity = opacity < 0f ? 0f : opacity > 1f ? 1f : opacity;
            }
        }

        return result;
    }

    private static bool TryGetCategory(Entity entity, out DomainRevitCategory category)
    {
        category = DomainRevitCategory.Unspecified;

        Component? component = First(entity, ComponentTypeTags.RevitCategoryValue);
        if (component?.Value is null || component.Value.IsEmpty)
            return false;

        RevitCategoryValue value = RevitCategoryValue.Parser.ParseFrom(component.Value);
        category = DomainRevitCategoryToZalsavexMapper.ToDomain(value.Value);
        // Unspecified doubles as the not-found result, so a value that maps to Unspecified also
        // reports false.
        return category != DomainRevitCategory.Unspecified;
    }

    private static string GetIfcName(Entity entity)
    {
        Component? component = First(entity, ComponentTypeTags.IfcValue);
        // An empty string stands for no IFC name.
        if (component?.Value is null || component.Value.IsEmpty)
            return string.Empty;

        IfcValue value = IfcValue.Parser.ParseFrom(component.Value);
        return value.Value.ToString();
    }

    /// <summary>
    /// Builds a row-major affine matrix from the isometry component: an
    /// axis-angle rotation vector and a translation.
    /// </summary>
    private static double[] GetMatrix(Entity entity)
    {
        Component? component = First(entity, ComponentTypeTags.Isometry);
        if (component?.Value is null || component.Value.IsEmpty)
            return IdentityMatrix();

        Isometry isometry = Isometry.Parser.ParseFrom(component.Value);
        if (isometry.Translation is null && isometry.Rotation is null)
            return IdentityMatrix();

        // A missing translation or rotation falls back independently to zero translation or to no
        // rotation.
        double tx = isometry.Translation?.X ?? 0d;
        double ty = isometry.Translation?.Y ?? 0d;
        double tz = isometry.Translation?.Z ?? 0d;

        double m00 = 1d, m01 = 0d, m02 = 0d;
        double m10 = 0d, m11 = 1d, m12 = 0d;
        double m20 = 0d, m21 = 0d, m22 = 1d;

        if (isometry.Rotation is not null)
        {
            double rx = isometry.Rotation.X;
            double ry = isometry.Rotation.Y;
            double rz = isometry.Rotation.Z;
            // The rotation is an axis-angle vector: its length is the angle in radians and its
            // direction is the axis.
            double angle = System.Math.Sqrt((rx * rx) + (ry * ry) + (rz * rz));
            // A near-zero vector keeps the identity rotation, which also avoids dividing by zero
            // when normalizing the axis.
            if (angle > 1e-9d)
            {
                double x = rx / angle;
                double y = ry / angle;
                double z = rz / angle;
                double c = System.Math.Cos(angle);
                double s = System.Math.Sin(angle);
                double t = 1d - c;

                // Rodrigues rotation matrix. For rotation (0,0,π/2): x=y=0, z=1, c=0, s=1 and t=1,
                // giving m00=0, m01=-1, m10=1, m11=0 and m22=1, which maps vertex (1,0,0) to
                // (0,1,0).
                m00 = c + (x * x * t);
                m01 = (x * y * t) - (z * s);
                m02 = (x * z * t) + (y * s);
                m10 = (y * x * t) + (z * s);
                m11 = c + (y * y * t);
                m12 = (y * z * t) - (x * s);
                m20 = (z * x * t) - (y * s);
                m21 = (z * y * t) + (x * s);
                m22 = c + (z * z * t);
            }
        }

        // The translation sits at indices 3, 7 and 11; the bottom row is fixed at 0,0,0,1 and is
        // never read by ApplyMatrix.
        return
        [
            m00, m01, m02, tx,
            m10, m11, m12, ty,
            m20, m21, m22, tz,
            0d, 0d, 0d, 1d
        ];
    }

    private static Component? First(Entity entity, int typeTag)
    {
        foreach (Component component in entity.Components)
        {
            // Components with a Deleted marker are skipped; among the rest, the first in list
            // order wins, so later duplicates of a tag are ignored.
            if (component.Deleted is null && component.TypeTag == typeTag)
                return component;
        }

        return null;
    }

    private static (double X, double Y, double Z) ApplyMatrix(double[] matrix, double x, double y, double z)
    {
        // Only the top three rows are applied, treating the point as (x,y,z,1) so the translation
        // column is added in.
        double dx = (matrix[0] * x) + (matrix[1] * y) + (matrix[2] * z) + matrix[3];
        double dy = (matrix[4] * x) + (matrix[5] * y) + (matrix[6] * z) + matrix[7];
        double dz = (matrix[8] * x) + (matrix[9] * y) + (matrix[10] * z) + matrix[11];
        return (dx, dy, dz);
    }

    private static double[] IdentityMatrix()
    {
        return
        [
            1d, 0d, 0d, 0d,
            0d, 1d, 0d, 0d,
            0d, 0d, 1d, 0d,
            0d, 0d, 0d, 1d
        ];
    }

    private static double ToUnitChannel(uint value)
    {
        // Channels above 255 are clamped before scaling, so 51 gives 0.2 and 300 gives 1.0.
        int channel = value > 255u ? 255 : (int)value;
        return channel / 255d;
    }
}

/// <summary>
/// Prepared creation input of one entity: parsed components, the built mesh,
/// the placement matrix and the style context.
/// </summary>
internal sealed class RhinoImportPrepared
{
    public RhinoImportPrepared(
        ImportComponents components,
        RhinoMesh? mesh,
        DomainBaseColor baseColor,
        double[] matrix,
        DomainRevitCategory category,
        string ifcName)
    {
        Components = components.ThrowIfNull(nameof(components));
        Mesh = mesh;
        BaseColor = baseColor;
        Matrix = matrix.ThrowIfNull(nameof(matrix));
        Category = category;
        // A null IFC name is normalized to empty, so IfcName is never null.
        IfcName = ifcName ?? string.Empty;
    }

    public ImportComponents Components { get; }

    /// <summary>
    /// Mesh in the document unit space with the model placement applied.
    /// </summary>
    public RhinoMesh? Mesh { get; set; }

    public DomainBaseColor BaseColor { get; }

    /// <summary>
    /// Row-major placement matrix (column three carries the translation).
    /// </summary>
    public double[] Matrix { get; }

    public DomainRevitCategory Category { get; }

    public string IfcName { get; }
}
