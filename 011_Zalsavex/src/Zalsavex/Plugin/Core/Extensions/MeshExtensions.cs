/*
 * Converts a domain mesh whose faces and vertices are flat lists into a binary glTF byte sequence.
 * GetGlbMesh builds one material from the mesh colour and opacity. CreateMesh decodes each face
 * into a triangle or quad on a single primitive. CreateSceneWithMesh then places the mesh in a
 * scene, rotated -90 degrees about the X axis, before it is written as GLB.
 */
using System.Buffers;
using System.Numerics;
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Core.Models.Domain;
using SharpGLTF.Geometry;
using SharpGLTF.Geometry.VertexTypes;
using SharpGLTF.Materials;
using SharpGLTF.Scenes;
using SharpGLTF.Transforms;

namespace Zalsavex.Plugin.Core.Extensions;

/// <summary>
/// Provides extension methods for <see cref="DomainMesh"/>.
/// </summary>
public static class MeshExtensions
{
  /// <summary>
  /// Converts a mesh into binary glTF format.
  /// </summary>
  /// <param name="mesh">The <see cref="DomainMesh"/> to convert.</param>
  /// <returns>A read-only sequence of bytes representing the mesh in glTF format.</returns>
  public static ReadOnlySequence<byte> GetGlbMesh(
    this DomainMesh mesh)
  {
    // A null mesh, or one missing either list, yields an empty sequence rather than an exception.
    if (mesh?.Vertices is null || mesh.Faces is null)
    {
      return new ReadOnlySequence<byte>(Array.Empty<byte>());
    }

    var material = new MaterialBuilder("material");

    if (mesh.BaseColor != null)
    {
      // Opacity within 1e-10 of 1 gives OPAQUE alpha and anything else BLEND, while roughness
      // drops to 0.5 when opacity is below 1; without a base colour the material keeps only its
      // name and builder defaults.
      material
        .WithDoubleSide(true)
        .WithBaseColor(
          new Vector4(
            (float)mesh.BaseColor.R,
            (float)mesh.BaseColor.G,
            (float)mesh.BaseColor.B,
            (float)mesh.Opacity))
        .WithMetallicRoughness(0, mesh.Opacity < 1 ? .5f : 1)
        .WithAlpha(
          mesh.Opacity.IsEqualTo(1, 1e-10)
            ? AlphaMode.OPAQUE
            : AlphaMode.BLEND,
          0);
    }

    var meshBuilder = new MeshBuilder<VertexPosition>("zalsavexMesh");

    CreateMesh(meshBuilder.UsePrimitive(material), mesh.Faces, mesh.Vertices);

    return new ReadOnlySequence<byte>(
      CreateSceneWithMesh(meshBuilder).ToGltf2().WriteGLB());
  }

  private static void CreateMesh(
    PrimitiveBuilder<
      MaterialBuilder,
      VertexPosition,
      VertexEmpty,
      VertexEmpty> prim,
    IReadOnlyList<int> faces,
    IReadOnlyList<double> vertices)
  {
    // Faces are a flat run of records, each a vertex count (3 or 4) followed by that many vertex
    // indices. Vertex index n reads x, y, z from vertices[3n] to vertices[3n+2].
    var i = 0;
    while (i < faces.Count)
    {
      var faceDescriptor = faces[i];

      if (faceDescriptor < 3 || faceDescriptor > 4)
      {
        throw new ConversionException(
          $"{faceDescriptor} indices on a single face is not supported!");
      }

      var idx1 = faces[i + 1] * 3;
      var idx2 = faces[i + 2] * 3;
      var idx3 = faces[i + 3] * 3;

      var a = new VertexPosition(
        (float)vertices[idx1],
        (float)vertices[idx1 + 1],
        (float)vertices[idx1 + 2]);
      var b = new VertexPosition(
        (float)vertices[idx2],
        (float)vertices[idx2 + 1],
        (float)vertices[idx2 + 2]);
      var c = new VertexPosition(
        (float)vertices[idx3],
        (float)vertices[idx3 + 1],
        (float)vertices[idx3 + 2]);

      if (faceDescriptor == 3)
      {
        prim.AddTriangle(
          a,
          b,
          c);
      }
      else
      {
        var idx4 = faces[i + 4] * 3;
        var d = new VertexPosition(
          (float)vertices[idx4],
          (float)vertices[idx4 + 1],
          (float)vertices[idx4 + 2]);

        prim.AddQuadrangle(
          a,
          b,
          c,
          d);
      }

      // Skip the count plus its indices; e.g. faces [3,0,1,2,4,0,2,3,5] move i from 0 to 4
      // (triangle), then to 9 (quad), which ends the loop.
      i += faceDescriptor + 1;
    }
  }

  private static SceneBuilder CreateSceneWithMesh(
    MeshBuilder<VertexPosition> mesh)
  {
    var scene = new SceneBuilder();

    scene.AddRigidMesh(
      mesh,
      new AffineTransform(
        Matrix4x4.CreateRotationX((float)(Math.PI / -2))));

    return scene;
  }
}
