/*
 * Carries the prepared faces as nested lists: faces, then loops, then points in feet relative to
 * an origin. It also holds that origin and the source vertex and triangle counts. Release swaps
 * the face lists for an empty array and sets IsReleased.
 */
namespace Zalsavex.Plugin.Revit.Import;

using System;
using System.Collections.Generic;
using Zalsavex.Plugin.Core;

/// <summary>
/// Mesh geometry translated into Revit-native units and coordinates.
/// </summary>
internal sealed class PreparedMesh
{
    public double OriginX { get; }

    public double OriginY { get; }

    public double OriginZ { get; }

    public int VertexCount { get; }

    public int TriangleCount { get; }

    /// <summary>
    /// Faces reads the field on each access, so after Release it returns the empty array.
    /// </summary>
    internal IList<IList<IList<Autodesk.Revit.DB.XYZ>>> Faces => this.faces;

    private IList<IList<IList<Autodesk.Revit.DB.XYZ>>> faces;

    public bool IsReleased { get; private set; }

    internal PreparedMesh(
        IList<IList<IList<Autodesk.Revit.DB.XYZ>>> faces,
        double originX,
        double originY,
        double originZ,
        int vertexCount,
        int triangleCount)
    {
        this.faces = faces.ThrowIfNull(nameof(faces));
        this.OriginX = originX;
        this.OriginY = originY;
        this.OriginZ = originZ;
        this.VertexCount = vertexCount;
        this.TriangleCount = triangleCount;
    }

    /// <summary>
    /// Only the geometry is dropped. The origin and counts stay readable.
    /// </summary>
    public void Release()
    {
        this.faces = Array.Empty<IList<IList<Autodesk.Revit.DB.XYZ>>>();
        this.IsReleased = true;
    }
}
