// Stand-in for the SharpGLTF.Toolkit package (not served here): a scene of rigid mesh instances
// that ToGltf2 writes into a SharpGLTF.Core model (positions, indices, PBR materials, nodes).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Schema2;

namespace SharpGLTF.Scenes
{
    public class SceneBuilder
    {
        private readonly List<(string Name, IReadOnlyCollection<PrimitiveBuilder<MaterialBuilder, VertexPosition, VertexEmpty, VertexEmpty>> Primitives, Matrix4x4 Transform)> instances =
            new List<(string, IReadOnlyCollection<PrimitiveBuilder<MaterialBuilder, VertexPosition, VertexEmpty, VertexEmpty>>, Matrix4x4)>();

        /// <summary>
        /// Returns nothing here; SharpGLTF's AddRigidMesh returns an InstanceBuilder for the new
        /// instance.
        /// </summary>
        public void AddRigidMesh(MeshBuilder<VertexPosition> mesh, Matrix4x4 transform)
        {
            if (mesh == null)
            {
                throw new ArgumentNullException(nameof(mesh));
            }

            instances.Add((mesh.Name, mesh.Primitives, transform));
        }

        public ModelRoot ToGltf2()
        {
            var model = ModelRoot.CreateModel();
            var scene = model.UseScene("default");
            var materials = new Dictionary<MaterialBuilder, Material>();

            foreach (var instance in instances)
            {
                // A new glTF mesh is made for each instance, even when two instances add the same
                // MeshBuilder; SharpGLTF's SceneBuilder writes one mesh per MeshBuilder and lets
                // the nodes share it.
                var mesh = model.CreateMesh(instance.Name);
                foreach (var primitiveBuilder in instance.Primitives.Where(p => p.Indices.Count > 0))
                {
                    var primitive = mesh.CreatePrimitive();
                    primitive.SetVertexAccessor("POSITION", CreatePositions(model, primitiveBuilder.Vertices));
                    primitive.SetIndexAccessor(CreateIndices(model, primitiveBuilder.Indices));
                    primitive.Material = UseMaterial(model, materials, primitiveBuilder.Material);
                }

                var node = scene.CreateNode(instance.Name);
                node.Mesh = mesh;
                node.LocalMatrix = instance.Transform;
            }

            return model;
        }

        private static Accessor CreatePositions(ModelRoot model, IReadOnlyList<VertexPosition> vertices)
        {
            var positions = vertices.Select(v => v.GetPosition()).ToArray();
            var bytes = MemoryMarshal.AsBytes(positions.AsSpan()).ToArray();
            var view = model.UseBufferView(bytes, 0, null, 0, BufferMode.ARRAY_BUFFER);
            var accessor = model.CreateAccessor("POSITION");
            accessor.SetVertexData(view, 0, positions.Length, new Memory.AttributeFormat(DimensionType.VEC3, EncodingType.FLOAT, false));
            return accessor;
        }

        private static Accessor CreateIndices(ModelRoot model, IReadOnlyList<int> indices)
        {
            var values = indices.Select(i => (uint)i).ToArray();
            var bytes = MemoryMarshal.AsBytes(values.AsSpan()).ToArray();
            var view = model.UseBufferView(bytes, 0, null, 0, BufferMode.ELEMENT_ARRAY_BUFFER);
            var accessor = model.CreateAccessor("INDICES");
            accessor.SetIndexData(view, 0, values.Length, IndexEncodingType.UNSIGNED_INT);
            return accessor;
        }

        private static Material UseMaterial(ModelRoot model, Dictionary<MaterialBuilder, Material> materials, MaterialBuilder builder)
        {
            if (materials.TryGetValue(builder, out var material))
            {
                return material;
            }

            material = model.CreateMaterial(builder.Name);
            material.InitializePBRMetallicRoughness();
            material.DoubleSided = builder.DoubleSided;
            material.Alpha = (Schema2.AlphaMode)(int)builder.AlphaMode;
            material.AlphaCutoff = builder.AlphaCutoff;
            var baseColor = material.FindChannel("BaseColor").Value;
            baseColor.Color = builder.BaseColor;
            var metallicRoughness = material.FindChannel("MetallicRoughness").Value;
            metallicRoughness.SetFactor("MetallicFactor", builder.Metallic);
            metallicRoughness.SetFactor("RoughnessFactor", builder.Roughness);
            materials.Add(builder, material);
            return material;
        }
    }
}
