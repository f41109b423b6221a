/*
 * Turns mesh parts into domain meshes: CreateMeshes either merges all parts into one mesh, when a
 * non-empty properties dictionary is given, or builds one mesh per part, and both paths end in
 * CreateMesh, which picks the object ID and source properties by mesh index. CombineParts does the
 * merge, and ToBaseColor converts 8-bit sRGB channels to linear values.
 */
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Conversions;

/// <summary>
/// Builds <see cref="DomainMesh"/> instances.
/// </summary>
public static class DomainMeshFactory
{
    /// <summary>
    /// Creates one or more <see cref="DomainMesh"/> instances from the given mesh parts.
    /// </summary>
    /// <param name="zalsavexIdProvider">The zalsavex ID provider.</param>
    /// <param name="parts">The mesh parts to convert. Each part becomes a separate mesh unless properties are given.</param>
    /// <param name="unit">The unit.</param>
    /// <param name="externalProperties">External properties (input).</param>
    /// <param name="sourceProperties">Source properties (metadata).</param>
    /// <param name="properties">Properties dictionary (non-empty ⟹ combine all parts into one mesh).</param>
    /// <param name="parentObjectId">The parent object ID.</param>
    /// <param name="name">The display name.</param>
    /// <param name="referenceGeometry">Optional reference geometry.</param>
    public static IReadOnlyList<DomainMesh> CreateMeshes(
        UniqueZalsavexObjectIdProvider zalsavexIdProvider,
        IReadOnlyList<DomainMeshPart> parts,
        DomainUnit unit,
        DomainExternalProperties externalProperties,
        DomainSourceProperties? sourceProperties = null,
        Dictionary<string, string>? properties = null,
        Guid? parentObjectId = null,
        string? name = null,
        DomainReferenceGeometry? referenceGeometry = null)
    {
        ThrowIfNull(zalsavexIdProvider);
        ThrowIfNull(parts);
        ThrowIfNull(externalProperties);

        // An empty part list yields no meshes.
        if (parts.Count == 0)
            return Array.Empty<DomainMesh>();

        // A non-empty properties dictionary forces a single combined mesh; the first part's color
        // and opacity stand for all parts, and the null mesh index keeps the source ID unsuffixed.
        if (properties?.Count > 0)
        {
            var (vertices, faces) = CombineParts(parts);
            var baseColor = parts[0].BaseColor;
            var opacity = parts[0].Opacity;

            return [CreateMesh(zalsavexIdProvider, vertices, faces, baseColor, opacity, unit, externalProperties, sourceProperties, properties, parentObjectId, name, referenceGeometry, null)];
        }

        var meshes = new List<DomainMesh>(parts.Count);
        // One mesh per part; an index is passed only when there are two or more parts, so a lone
        // part gets a null index, as in the combined case.
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            meshes.Add(CreateMesh(
                zalsavexIdProvider,
                part.Vertices,
                part.Faces,
                part.BaseColor,
                part.Opacity,
                unit,
                externalProperties,
                sourceProperties,
                properties,
                parentObjectId,
                name,
                referenceGeometry,
                parts.Count > 1 ? i : null));
        }

        return meshes;
    }

    /// <summary>
    /// Converts a <see cref="System.Drawing.Color"/> to a <see cref="DomainBaseColor"/> in Linear sRGB.
    /// </summary>
    public static DomainBaseColor ToBaseColor(System.Drawing.Color color)
        => new()
        {
            R = SrgbToLinear(color.R / 255.0),
            G = SrgbToLinear(color.G / 255.0),
            B = SrgbToLinear(color.B / 255.0),
            ColorSpace = DomainColorSpace.Linear
        };

    /// <summary>
    /// Standard sRGB-to-linear transfer: for channel 10, c = 0.0392 falls in the linear segment and
    /// gives about 0.00304; for 255, c = 1.0 gives ((1.0 + 0.055) / 1.055)^2.4 = 1.0.
    /// </summary>
    private static double SrgbToLinear(double c)
        => c <= 0.04045 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);

    private static DomainMesh CreateMesh(
        UniqueZalsavexObjectIdProvider zalsavexIdProvider,
        List<double> vertices,
        List<int> faces,
        DomainBaseColor? baseColor,
        double opacity,
        DomainUnit unit,
        DomainExternalProperties externalProperties,
        DomainSourceProperties? sourceProperties,
        Dictionary<string, string>? properties,
        Guid? parentObjectId,
        string? name,
        DomainReferenceGeometry? referenceGeometry,
        int? meshIndex)
    {
        // With any index, including 0, and a non-empty source ID, a new record is made with a
        // per-mesh suffix on the ID while system and tags are carried over; otherwise the caller's
        // object, possibly null, is used unchanged.
        var resolvedSourceProperties =
            meshIndex.HasValue && sourceProperties is not null && !string.IsNullOrEmpty(sourceProperties.SourceId)
                ? new DomainSourceProperties
                {
                    SourceId = sourceProperties.SourceId.AppendSuffixToExternalId(StringExtensions.MeshSuffix(meshIndex.Value)),
                    SourceSystem = sourceProperties.SourceSystem,
                    SourceTags = sourceProperties.SourceTags
                }
                : sourceProperties;

        // A null index and index 0 both request ID 0, so the first of several parts asks for the
        // same ID as a single or combined mesh.
        var meshId = meshIndex is null or 0
            ? zalsavexIdProvider.GetZalsavexId(0)
            : zalsavexIdProvider.GetZalsavexId(meshIndex.Value);

        if (meshId == Guid.Empty)
            throw new InvalidOperationException("Cannot build a domain mesh with an empty object id; ZalsavexIdProvider must supply a non-empty Guid.");

        return new DomainMesh
        {
            ObjectId = meshId,
            ParentObjectId = parentObjectId,
            Properties = properties,
            Unit = unit,
            SourceProperties = resolvedSourceProperties,
            ExternalProperties = externalProperties,
            Name = name,
            ReferenceGeometry = referenceGeometry,
            Vertices = vertices,
            Faces = faces,
            BaseColor = baseColor,
            Opacity = opacity
        };
    }

    private static (List<double> Vertices, List<int> Faces) CombineParts(IReadOnlyList<DomainMeshPart> parts)
    {
        // A single part is returned as is, so the mesh shares the part's own vertex and face lists
        // instead of copies.
        if (parts.Count == 1)
        {
            var p0 = parts[0];
            return (p0.Vertices, p0.Faces);
        }

        var vertices = new List<double>();
        var faces = new List<int>();
        var vertexOffset = 0;

        // Faces come in groups of four; the first entry of each group is copied unchanged and the
        // other three are shifted by the vertices already appended. Example: after a first part of
        // 12 coordinates (4 vertices), a face x, 0, 1, 2 of the second part becomes x, 4, 5, 6.
        foreach (var p in parts)
        {
            vertices.AddRange(p.Vertices);

            for (var i = 0; i < p.Faces.Count; i += 4)
            {
                faces.Add(p.Faces[i]);
                faces.Add(vertexOffset + p.Faces[i + 1]);
                faces.Add(vertexOffset + p.Faces[i + 2]);
                faces.Add(vertexOffset + p.Faces[i + 3]);
            }

            // Vertices are flat coordinate triples, so dividing by three gives the vertex count.
            vertexOffset += p.Vertices.Count / 3;
        }

        return (vertices, faces);
    }
}
