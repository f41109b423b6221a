// Stand-in for the SharpGLTF.Toolkit package (not served here): the material builder calls of
// Core's MeshExtensions, turned into a glTF PBR metallic-roughness material by SceneBuilder.
using System.Numerics;

namespace SharpGLTF.Materials
{
    // The values are glTF's (Schema2.AlphaMode).
    public enum AlphaMode
    {
        OPAQUE = 0,
        /// <summary>
        /// SharpGLTF's enum also has MASK = 1, which this stub leaves out, so only opaque and
        /// blended materials can be described here.
        /// </summary>
        BLEND = 2,
    }

    public class MaterialBuilder
    {
        public string Name { get; }

        public bool DoubleSided { get; private set; }

        public Vector4 BaseColor { get; private set; } = Vector4.One;

        public float Metallic { get; private set; } = 1f;

        public float Roughness { get; private set; } = 1f;

        public AlphaMode AlphaMode { get; private set; } = AlphaMode.OPAQUE;

        public float AlphaCutoff { get; private set; } = 0.5f;

        public MaterialBuilder(string name = null)
        {
            Name = name;
        }

        public MaterialBuilder WithDoubleSide(bool enabled)
        {
            DoubleSided = enabled;
            return this;
        }

        public MaterialBuilder WithBaseColor(Vector4 rgba)
        {
            BaseColor = rgba;
            return this;
        }

        public MaterialBuilder WithMetallicRoughness(float metallic, float roughness)
        {
            Metallic = metallic;
            Roughness = roughness;
            return this;
        }

        public MaterialBuilder WithAlpha(AlphaMode alphaMode, float alphaCutoff)
        {
            AlphaMode = alphaMode;
            AlphaCutoff = alphaCutoff;
            return this;
        }
    }
}
