// Stand-in for the SharpGLTF.Toolkit package (not served here): the vertex types Core's
// MeshExtensions uses. Written from its calls; the glTF itself is built with SharpGLTF.Core.
using System.Numerics;

namespace SharpGLTF.Geometry.VertexTypes
{
    public readonly struct VertexPosition
    {
        private readonly Vector3 position;

        public VertexPosition(float x, float y, float z)
        {
            position = new Vector3(x, y, z);
        }

        public Vector3 GetPosition() => position;
    }

    /// <summary>
    /// No material or skinning data per vertex.
    /// </summary>
    public readonly struct VertexEmpty
    {
    }
}
