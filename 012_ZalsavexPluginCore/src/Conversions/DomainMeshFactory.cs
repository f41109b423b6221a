using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models;
using Zalsavex.Plugin.Core.Models.Domain;
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Zalsavex.Plugin.Core.Conversions
{
    /// <summary>
    /// Builds domain meshes from converter mesh parts and converts colours.
    /// </summary>
    public static class DomainMeshFactory
    {
        /// <summary>
        /// Creates one or more domain meshes from mesh parts produced by a converter. When properties are supplied, all
        /// parts are combined into a single mesh that takes the first part's colour and opacity. Otherwise each part
        /// becomes its own mesh with its own colour and opacity; when there are several parts, each mesh gets its own
        /// Zalsavex object id and a mesh-suffixed external id.
        /// </summary>
        /// <param name="zalsavexIdProvider">Provider which produces Zalsavex Object Ids for the item's meshes. The provider must not return empty Id.</param>
        /// <param name="parts">Mesh parts. Each carries its own vertices, faces, base colour and opacity. Must not be null.</param>
        /// <param name="unit">Unit.</param>
        /// <param name="externalProperties">External properties.</param>
        /// <param name="sourceProperties">Source properties.</param>
        /// <param name="properties">Properties.</param>
        /// <param name="parentObjectId">Parent object id.</param>
        /// <param name="name">An optional name for the mesh.</param>
        /// <param name="referenceGeometry">When not null, makes the mesh a reference object.</param>
        /// <returns>One or more meshes; zero meshes only when <paramref name="parts"/> is empty.</returns>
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
            // These arguments must not be null.
            zalsavexIdProvider.ThrowIfNull(nameof(zalsavexIdProvider));
            parts.ThrowIfNull(nameof(parts));
            externalProperties.ThrowIfNull(nameof(externalProperties));

            // Without parts there is nothing to build.
            if (parts.Count == 0)
            {
                return Array.Empty<DomainMesh>();
            }

            // With properties, all parts are combined into one mesh that uses the first part's colour and opacity.
            if ((properties?.Count ?? 0) > 0)
            {
                var (vertices, faces) = CombineParts(parts);
                var nonRgbBaseColor = parts[0].BaseColor;
                var nonRgbTransparency = parts[0].Opacity;

                return new[] { CreateMesh(zalsavexIdProvider, vertices, faces, nonRgbBaseColor!, nonRgbTransparency, unit, externalProperties, sourceProperties, properties, parentObjectId, name, referenceGeometry, meshIndex: null) };
            }
            var meshes = new List<DomainMesh>(parts.Count);
            for (var i = 0; i < parts.Count; i++)
            {
                var part = parts[i];
                meshes.Add(CreateMesh(
                    zalsavexIdProvider,
                    part.Vertices,
                    part.Faces,
                    part.BaseColor!,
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
        /// Converts a <see cref="Color"/> to a <see cref="DomainBaseColor"/> in sRGB space.
        /// </summary>
        public static DomainBaseColor ToBaseColor(this Color color)
        {
            return new DomainBaseColor
            {
                R = color.R / 255.0,
                G = color.G / 255.0,
                B = color.B / 255.0,
                ColorSpace = DomainBaseColorSpace.Srgb,
            };
        }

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
            // When an item is split into several meshes, each mesh's source id gets a mesh suffix so that every mesh
            // has its own external id.
            var newSourceProperties = sourceProperties;
            if (meshIndex.HasValue && newSourceProperties != null && !string.IsNullOrEmpty(newSourceProperties.SourceId))
            {
                newSourceProperties = new DomainSourceProperties
                {
                    SourceId = newSourceProperties.SourceId.AppendSuffixToExternalId(StringExtensions.MeshSuffix(meshIndex.Value)),
                    SourceSystem = newSourceProperties.SourceSystem,
                    SourceTags = newSourceProperties.SourceTags
                };
            }

            // A null index and index 0 both ask the provider for id 0, so a single mesh and the
            // first of several share the same id slot.
            var objectid = (meshIndex == null || meshIndex == 0)
                              ? zalsavexIdProvider.GetZalsavexId(0)
                              : zalsavexIdProvider.GetZalsavexId(meshIndex.Value);

            // A mesh must not be built with an empty Zalsavex object id.
            if (objectid == Guid.Empty)
            {
                throw new System.InvalidOperationException("Cannot build a domain mesh with an empty object id; ZalsavexIdProvider must supply a non-empty Guid.");
            }

            return new DomainMesh
            {
                ObjectId = objectid,
                ParentObjectId = parentObjectId,
                Properties = properties,
                Unit = unit,
                SourceProperties = newSourceProperties,
                ExternalProperties = externalProperties,
                Name = name,
                ReferenceGeometry = referenceGeometry,
                Vertices = vertices,
                Faces = faces,
                BaseColor = baseColor,
                Opacity = opacity
            };
        }

        /// <summary>
        /// Faces are read in groups of 4: a kind code followed by three vertex indices. Vertices
        /// are flat xyz triples.
        /// </summary>
        private static (List<double> vertices, List<int> faces) CombineParts(IReadOnlyList<DomainMeshPart> parts)
        {
            if (parts.Count == 1)
            {
                // A single part is returned as is, and its lists are not copied.
                return (parts[0].Vertices, parts[0].Faces);
            }

            var combinedVertices = new List<double>();
            var combinedFaces = new List<int>();
            var vertexOffset = 0;

            foreach (var part in parts)
            {
                combinedVertices.AddRange(part.Vertices);

                for (var i = 0; i < part.Faces.Count; i += 4)
                {
                    combinedFaces.Add(part.Faces[i]); // kind code
                    // Shifts indices by the number of vertices in earlier parts. For example,
                    // after a part with 9 doubles, which is 3 vertices, index 0 becomes 3.
                    combinedFaces.Add(vertexOffset + part.Faces[i + 1]);
                    combinedFaces.Add(vertexOffset + part.Faces[i + 2]);
                    combinedFaces.Add(vertexOffset + part.Faces[i + 3]);
                }

                vertexOffset += part.Vertices.Count / 3;
            }

            return (combinedVertices, combinedFaces);
        }
    }
}
