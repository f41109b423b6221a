/*
 * Converts a domain mesh into binary glTF (GLB) bytes using SharpGLTF. GetGlbMesh builds an
 * optional colored material, CreateMesh walks the flat face list adding triangles and quads to one
 * primitive, and CreateSceneWithMesh places the mesh in a scene with an axis rotation before the
 * GLB is written. A null vertex or face list yields an empty sequence.
 */
using Zalsavex.Plugin.Core.Models.Domain;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Scenes;
using System.Buffers;
using System.Numerics;
using Zalsavex.Plugin.Core.Exceptions;

namespace Zalsavex.Plugin.Core.Extensions;

public static class MeshExtensions
{
    public static ReadOnlySequence<byte> GetGlbMesh(this DomainMesh mesh)
    {
        // A null mesh takes this branch too, because the null-conditional makes the first test
        // true.
        if (mesh?.Vertices == null || mesh.Faces == null)
        {
            return new ReadOnlySequence<byte>([]);
        }

        var material = new MaterialBuilder("material");

        // Without a base color the material keeps SharpGLTF defaults. Opacity becomes the color's
        // alpha; an opacity under 1 lowers roughness to 0.5, and one not equal to 1 switches alpha
        // to blending.
        if (mesh.BaseColor is not null)
        {
            material.WithDoubleSide(true)
                .WithBaseColor(new Vector4((float)mesh.BaseColor.R, (float)mesh.BaseColor.G, (float)mesh.BaseColor.B,
                    (float)mesh.Opacity))
                .WithMetallicRoughness(0f, mesh.Opacity < 1 ? 0.5f : 1)
                .WithAlpha(mesh.Opacity.IsEqualTo(1) ? AlphaMode.OPAQUE : AlphaMode.BLEND, 0f);
        }

        MeshBuilder<VertexPosition> mb = new("zalsavexMesh");
        CreateMesh(mb.UsePrimitive(material), mesh.Faces, mesh.Vertices);

        var scene = CreateSceneWithMesh(mb);
        var model = scene.ToGltf2();

        byte[] arr = model.WriteGLB().ToArray();
        return new ReadOnlySequence<byte>(arr);
    }

    private static void CreateMesh(PrimitiveBuilder<MaterialBuilder, VertexPosition, VertexEmpty, VertexEmpty> prim,
        IReadOnlyList<int> faces, IReadOnlyList<double> vertices)
    {
        // Faces are count-prefixed: each starts with 3 or 4, then that many vertex indices, and an
        // index times 3 points at an x, y, z triple. For [3,0,1,2,4,2,3,4,5], i goes 0, 4, 9,
        // adding triangle 0-1-2 then quad 2-3-4-5, whose vertex 2 reads vertices[6..8].
        int i = 0;
        while (i < faces.Count)
        {
            int indicesDefiningFace = faces[i];
            if (indicesDefiningFace is < 3 or > 4)
            {
                throw new ConversionException($"{indicesDefiningFace} indices on a single face is not supported!");
            }

            var idx1 = faces[i + 1]*3;
            var idx2 = faces[i + 2]*3;
            var idx3 = faces[i + 3]*3;

            var v1 = new VertexPosition((float)vertices[idx1], (float)vertices[idx1 + 1], (float)vertices[idx1 + 2]);
            var v2 = new VertexPosition((float)vertices[idx2], (float)vertices[idx2 + 1], (float)vertices[idx2 + 2]);
            var v3 = new VertexPosition((float)vertices[idx3], (float)vertices[idx3 + 1], (float)vertices[idx3 + 2]);

            if (indicesDefiningFace == 3)
            {
                prim.AddTriangle(v1, v2, v3);
            }
            else
            {
                var idx4 = faces[i + 4]*3;
                var v4 = new VertexPosition((float)vertices[idx4], (float)vertices[idx4 + 1],
                    (float)vertices[idx4 + 2]);
                prim.AddQuadrangle(v1, v2, v3, v4);
            }
            i += indicesDefiningFace + 1;
        }
    }

    private static SceneBuilder CreateSceneWithMesh(MeshBuilder<VertexPosition> mesh)
    {
        var scene = new SceneBuilder();
        // Rotating -90° about X maps the mesh's +Z axis onto +Y, glTF's up axis.
        scene.AddRigidMesh(mesh, Matrix4x4.CreateRotationX(-(float)(Math.PI / 2)));
        return scene;
    }
}
