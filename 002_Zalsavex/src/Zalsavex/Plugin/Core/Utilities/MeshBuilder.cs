using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Core.Models.Geometry;

namespace Zalsavex.Plugin.Core.Utilities
{
	/// <summary>Utility to build meshes from triangles and quads.</summary>
	public class MeshBuilder
	{
		/// <summary>Gets the output mesh.</summary>
		public Mesh Mesh { get; }

		/// <summary>Gets a delegate call to get the vertex coordinates of a certain index.</summary>
		private readonly Func<int, (double x, double y, double z)> getVertex;

		/// <summary>Mapping from original vertex indices to the indices in the output mesh.</summary>
		private readonly Dictionary<int, int> vertexIndicesMap = new();

		/// <summary>The next vertex index to output.</summary>
		private int lastVertexIndex;

		/// <summary>
		/// Instantiates a new <see cref="MeshBuilder"/>, a utility to construct a <see cref="Mesh"/>.
		/// </summary>
		/// <param name="getVertex">A delegate code to get vertex coordinates from an original vertex index.</param>
		public MeshBuilder(Func<int, (double, double, double)> getVertex)
		{
			this.getVertex = getVertex;
			Mesh = new Mesh();
		}

		/// <summary>Adds a triangle by vertex indices. Based on the original mesh.</summary>
		public void AddTriangle(int a, int b, int c)
		{
			// Faces is a flat list of a vertex count followed by that many indices, so each
			// triangle adds four entries.
			Mesh.Faces.Add(3); // number of vertices in a triangle.

			Mesh.Faces.Add(GetIndex(a));
			Mesh.Faces.Add(GetIndex(b));
			Mesh.Faces.Add(GetIndex(c));
		}

		/// <summary>Adds a quad (that will be converted to 2 triangles). Based on the original mesh.</summary>
		public void AddQuad(int a, int b, int c, int d)
		{
			AddTriangle(a, b, c);
			// The quad is split along the a–c diagonal, and both halves keep the a, b, c, d
			// winding.
			AddTriangle(a, c, d);
		}

		/// <summary>Gets index inside mesh faces for a given original index, by adding the vertex if needed .</summary>
		private int GetIndex(int index)
		{
			// Each original index is fetched once and numbered in order of first use. For example,
			// AddQuad(10, 20, 30, 40) gives vertices 0..3 and faces [3,0,1,2, 3,0,2,3].
			if (!vertexIndicesMap.TryGetValue(index, out var outputIndex))
			{
				outputIndex = lastVertexIndex++;
				vertexIndicesMap[index] = outputIndex;

				(var x, var y, var z) = getVertex(index);

				// Vertices are stored flat as x, y, z, so output vertex i starts at entry 3*i.
				Mesh.Vertices.Add(x);
				Mesh.Vertices.Add(y);
				Mesh.Vertices.Add(z);
			}

			return outputIndex;
		}
	}
}
