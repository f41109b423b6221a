/*
 * Builds binary glTF (GLB) bytes from mesh data with SharpGLTF. Each entry point fills a
 * MeshBuilder with position-only vertices through CreateMesh, which decodes a flat list of
 * count-prefixed faces. The mesh is then placed in a scene rotated about X and written out as GLB.
 * A schema gets one material per schema material, while a raw mesh uses a single default material.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Zalsavex.Plugin.Core.Exceptions;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Scenes;


namespace Zalsavex.Plugin.Core.Extensions
{
    public static class MeshExtensions
    {
        public static ReadOnlySequence<byte> ConvertMeshToGlb(this Almetia.Core.Model.Geometry.Mesh almetiaMesh)
        {
            var glbMesh = almetiaMesh.GetGlbMesh();
            // The source mesh's geometry lists are nulled after conversion, so the same mesh can't
            // be converted again and callers must not read these lists afterward.
            almetiaMesh.Vertices = null;
            almetiaMesh.Faces = null;
            almetiaMesh.TextureCoords = null;
            almetiaMesh.Colors = null;

            return glbMesh;
        }

        public static ReadOnlySequence<byte> GetGlbMesh(this Almetia.Core.Model.Geometry.Mesh almetiaMesh)
        {
            var meshBuilder = new MeshBuilder<VertexPosition>("zalsavexMesh");
            // The 3 makes this a triangle primitive, so quads added later are split into two
            // triangles by the builder.
            var primBuilder = meshBuilder.UsePrimitive(new MaterialBuilder("material"), 3);
            CreateMesh(primBuilder, almetiaMesh.Faces, almetiaMesh.Vertices);
            var sceneBuilder = CreateSceneWithMesh(meshBuilder);
            var glbBytes = sceneBuilder.ToGltf2().WriteGLB();

            return new ReadOnlySequence<byte>(glbBytes);
        }

        public static ReadOnlySequence<byte> GetGlbMesh(this Models.Geometry.MeshSchema schema)
        {
            var meshBuilder = new MeshBuilder<VertexPosition>("zalsavexMesh");
            var materials = new List<MaterialBuilder>();

            foreach (var mat in schema.Materials)
            {
                // Channels are scaled from 0–255 to 0–1 and Opacity becomes alpha. Opacity below 1
                // gives roughness 0.5, else 1.0, with metallic 0. The alpha mode is OPAQUE only
                // when opacity IsEqualTo 1, else BLEND.
                var materialBuilder = new MaterialBuilder(mat.Name)
                    .WithDoubleSide(true)
                    .WithBaseColor(new Vector4((float)mat.Color.R / 255.0f, (float)mat.Color.G / 255.0f,
                        (float)mat.Color.B / 255.0f, (float)mat.Opacity))
                    .WithMetallicRoughness(0.0f, mat.Opacity < 1 ? 0.5f : 1.0f)
                    .WithAlpha(
                        mat.Opacity.IsEqualTo(1) ? AlphaMode.OPAQUE : AlphaMode.BLEND);

                materials.Add(materialBuilder);
            }

            foreach (var mesh in schema.Meshes)
            {
                // MaterialIndex selects from the list built above, in schema order; an index
                // outside that list throws ArgumentOutOfRangeException.
                var primBuilder = meshBuilder.UsePrimitive(materials[mesh.MaterialIndex], 3);
                CreateMesh(primBuilder, mesh.Faces, mesh.Vertices);
            }

            var sceneBuilder = CreateSceneWithMesh(meshBuilder);
            var glbBytes = sceneBuilder.ToGltf2().WriteGLB();

            return new ReadOnlySequence<byte>(glbBytes);
        }

        private static void CreateMesh(
            PrimitiveBuilder<MaterialBuilder, VertexPosition, VertexEmpty, VertexEmpty> prim,
            List<int> faces,
            List<double> vertices)
        {
            // faces is a run of records, each a count n followed by n vertex indices. For example,
            // [3,0,1,2,4,0,2,3,5] is a triangle over vertices 0,1,2 and then a quad over 0,2,3,5.
            int i = 0;
            while (i < faces.Count)
            {
                var n = faces[i];
                // Only triangles and quads are accepted; any other count aborts the whole
                // conversion.
                if (n < 3 || n > 4)
                    throw new ConversionException($"{n} indices on a single face is not supported!");

                // vertices holds flat xyz triples, so index times 3 is where the vertex's x sits;
                // for example, vertex 2 reads elements 6, 7 and 8. The doubles are narrowed to
                // float.
                var v0 = faces[i + 1] * 3;
                var v1 = faces[i + 2] * 3;
                var v2 = faces[i + 3] * 3;

                var coordV0 = new VertexPosition((float)vertices[v0], (float)vertices[v0 + 1], (float)vertices[v0 + 2]);
                var coordV1 = new VertexPosition((float)vertices[v1], (float)vertices[v1 + 1], (float)vertices[v1 + 2]);
                var coordV2 = new VertexPosition((float)vertices[v2], (float)vertices[v2 + 1], (float)vertices[v2 + 2]);

                if (n == 3)
                {
                    prim.AddTriangle(coordV0, coordV1, coordV2);
                }
                else
                {
                    var v3 = faces[i + 4] * 3;
                    var coordV3 = new VertexPosition((float)vertices[v3], (float)vertices[v3 + 1], (float)vertices[v3 + 2]);
                    prim.AddQuadrangle(coordV0, coordV1, coordV2, coordV3);
                }

                // Skips the count and its n indices, so after a triangle starting at 0 the next
                // record starts at 4.
                i += n + 1;
            }
        }

        private static SceneBuilder CreateSceneWithMesh(MeshBuilder<VertexPosition> mesh)
        {
            var scene = new SceneBuilder();

            // Rotating by −90° about X maps +Z to +Y and +Y to −Z, so Z-up input ends up Y-up as
            // glTF expects.
            scene.AddRigidMesh(mesh,
                Matrix4x4.CreateRotationX((float)(-Math.PI / 2.0)));

            return scene;
        }
    }
}
