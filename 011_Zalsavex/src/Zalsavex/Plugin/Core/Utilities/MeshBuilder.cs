/*
 * Turns triangles and quads, given as caller-side vertex indices, into a compact MeshGeometry. The
 * getVertex callback is called only once per distinct index. The index map and the counter keep
 * Faces and Vertices aligned, so new index i always points at Vertices[3i..3i+2].
 */
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Utilities
{
    /// <summary>
    /// Builds a <see cref="MeshGeometry" /> from triangles and quads, adding each vertex only once.
    /// </summary>
    public class MeshBuilder
    {
        private readonly Func<int, (double X, double Y, double Z)> getVertex;
        /// <summary>
        /// Maps a caller's vertex index to its remapped position in Vertices.
        /// </summary>
        private readonly Dictionary<int, int> vertexIndicesMap = new();
        /// <summary>
        /// The next index to hand out, which equals the number of distinct vertices added so far.
        /// </summary>
        private int lastVertexIndex;

        public MeshGeometry Mesh { get; } = new();

        public List<double> Vertices => Mesh.Vertices;

        public List<int> Faces => Mesh.Faces;

        public MeshBuilder(Func<int, (double X, double Y, double Z)> getVertex)
        {
            this.getVertex = getVertex;
        }

        public void AddTriangle(int a, int b, int c)
        {
            // Each face is the count 3 followed by three remapped indices.
            Faces.Add(3);
            Faces.Add(GetIndex(a));
            Faces.Add(GetIndex(b));
            Faces.Add(GetIndex(c));
        }

        public void AddQuad(int a, int b, int c, int d)
        {
            // The quad is split along the a–c diagonal. For example, AddQuad(10,11,12,13) on a new
            // builder adds 3,0,1,2 and then 3,0,2,3.
            AddTriangle(a, b, c);
            AddTriangle(a, c, d);
        }

        private int GetIndex(int index)
        {
            if (!vertexIndicesMap.TryGetValue(index, out var newIndex))
            {
                // On a first appearance, the coordinates are appended in the same order that
                // numbers are handed out.
                newIndex = lastVertexIndex++;
                vertexIndicesMap[index] = newIndex;

                var vertexCoordinates = getVertex(index);

                var x = vertexCoordinates.X;
                var y = vertexCoordinates.Y;
                var z = vertexCoordinates.Z;

                Vertices.Add(x);
                Vertices.Add(y);
                Vertices.Add(z);
            }

            return newIndex;
        }
    }

    /// <summary>
    /// Represents a mesh geometry made of vertex coordinates and faces.
    /// </summary>
    public sealed class MeshGeometry
    {
        public List<double> Vertices { get; set; } = new();

        public List<int> Faces { get; set; } = new();
    }
}
