// Stand-in for the SharpGLTF.Toolkit package (not served here): the vertex types Core's
// MeshExtensions uses. Written from its calls; the glTF itself is built with SharpGLTF.Core.
using System.Numerics;

namespace SharpGLTF.Geometry.VertexTypes
{
    /// <summary>
    /// A vertex's geometry part: its position.
    /// </summary>
    public interface IVertexGeometry
    {
        Vector3 GetPosition();
    }

    public readonly struct VertexPosition : IVertexGeometry
    {
        public Vector3 Position { get; }

        public VertexPosition(float x, float y, float z)
        {
            Position = new Vector3(x, y, z);
        }

        public Vector3 GetPosition() => Position;
    }

    /// <summary>
    /// No material or skinning data per vertex.
    /// </summary>
    public readonly struct VertexEmpty
    {
    }
}
