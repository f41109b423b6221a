// Stand-in for the SharpGLTF.Toolkit package (not served here): a mesh builder that collects
// triangles per material, as Core's MeshExtensions fills it.
using System.Collections.Generic;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;

namespace SharpGLTF.Geometry
{
    public class MeshBuilder<TvG>
        where TvG : struct
    {
        private readonly Dictionary<MaterialBuilder, PrimitiveBuilder<MaterialBuilder, TvG, VertexEmpty, VertexEmpty>> primitives =
            new Dictionary<MaterialBuilder, PrimitiveBuilder<MaterialBuilder, TvG, VertexEmpty, VertexEmpty>>();

        public string Name { get; }

        public MeshBuilder(string name = null)
        {
            Name = name;
        }

        public IReadOnlyCollection<PrimitiveBuilder<MaterialBuilder, TvG, VertexEmpty, VertexEmpty>> Primitives => primitives.Values;

        /// <summary>
        /// One primitive per material: asking again for a material returns the same primitive.
        /// </summary>
        public PrimitiveBuilder<MaterialBuilder, TvG, VertexEmpty, VertexEmpty> UsePrimitive(MaterialBuilder material)
        {
            if (!primitives.TryGetValue(material, out var primitive))
            {
                primitive = new PrimitiveBuilder<MaterialBuilder, TvG, VertexEmpty, VertexEmpty>(material);
                primitives.Add(material, primitive);
            }

            return primitive;
        }
    }

    /// <summary>
    /// Triangles of one material; equal vertices are stored once and shared through indices.
    /// </summary>
    public class PrimitiveBuilder<TMaterial, TvG, TvM, TvS>
        where TvG : struct
    {
        private readonly List<TvG> vertices = new List<TvG>();
        private readonly Dictionary<TvG, int> vertexIndex = new Dictionary<TvG, int>();
        private readonly List<int> indices = new List<int>();

        public TMaterial Material { get; }

        public IReadOnlyList<TvG> Vertices => vertices;

        public IReadOnlyList<int> Indices => indices;

        public PrimitiveBuilder(TMaterial material)
        {
            Material = material;
        }

        /// <summary>
        /// Degenerate triangles (two equal corners) are skipped.
        /// </summary>
        public void AddTriangle(TvG a, TvG b, TvG c)
        {
            var ia = UseVertex(a);
            var ib = UseVertex(b);
            var ic = UseVertex(c);
            if (ia == ib || ib == ic || ia == ic)
            {
                return;
            }

            indices.Add(ia);
            indices.Add(ib);
            indices.Add(ic);
        }

        /// <summary>
        /// Split along the a-c diagonal.
        /// </summary>
        public void AddQuadrangle(TvG a, TvG b, TvG c, TvG d)
        {
            AddTriangle(a, b, c);
            AddTriangle(a, c, d);
        }

        private int UseVertex(TvG vertex)
        {
            if (!vertexIndex.TryGetValue(vertex, out var index))
            {
                index = vertices.Count;
                vertices.Add(vertex);
                vertexIndex.Add(vertex, index);
            }

            return index;
        }
    }
}
