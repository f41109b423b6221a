using Zalsavex.Plugin.Core.Models.Domain;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Conversions
{
    /// <summary>
    /// One part of a mesh, with its own vertices, faces, colour and opacity.
    /// </summary>
    public sealed class DomainMeshPart
    {
        /// <summary>
        /// Vertices are flat xyz doubles and faces are groups of four ints, as CombineParts reads
        /// them.
        /// </summary>
        public List<double> Vertices { get; }
        public List<int> Faces { get; }
        public DomainBaseColor? BaseColor { get; }
        public double Opacity { get; }

        /// <summary>
        /// Opacity defaults to 1, which means fully opaque. Null lists are rejected.
        /// </summary>
        public DomainMeshPart(List<double> vertices, List<int> faces, DomainBaseColor? baseColor = null, double opacity = 1.0)
        {
            Vertices = vertices.ThrowIfNull(nameof(vertices));
            Faces = faces.ThrowIfNull(nameof(faces));
            BaseColor = baseColor;
            Opacity = opacity;
        }
    }
}
