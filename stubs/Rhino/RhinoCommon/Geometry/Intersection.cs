// Stand-in for RhinoCommon's Rhino.Geometry.Intersect.Intersection: line/plane, ray/mesh and ray shooting against
// breps and surfaces (their render meshes), computed for real.
namespace Rhino.Geometry.Intersect;

public partial class RayShootEvent
{
    public Point3d Point { get; internal set; }
    public int GeometryIndex { get; internal set; }
    public int BrepFaceIndex { get; internal set; } = -1;
}

public static partial class Intersection
{
    /// <summary>The line parameter where the infinite line meets the plane; false when they are parallel.</summary>
    public static bool LinePlane(Line line, Plane plane, out double lineParameter)
    {
        lineParameter = 0;
        var denominator = line.Direction * plane.ZAxis;
        if (Math.Abs(denominator) < 1e-15) return false;
        lineParameter = ((plane.Origin - line.From) * plane.ZAxis) / denominator;
        return true;
    }

    /// <summary>The ray parameter of the first hit on the mesh, or a negative number when it misses.</summary>
    public static double MeshRay(Mesh mesh, Ray3d ray)
    {
        var best = double.MaxValue;
        foreach (var (a, b, c, _) in mesh.Triangles())
        {
            if (RayTriangle(ray, a, b, c, out var t) && t < best) best = t;
        }
        return best == double.MaxValue ? -1.0 : best;
    }

    /// <summary>
    /// The first surface the ray hits among the breps and surfaces (meshes are not shot). maxReflections above 1 is
    /// not followed: only the first hit is returned.
    /// </summary>
    public static RayShootEvent[]? RayShoot(IEnumerable<GeometryBase> geometry, Ray3d ray, int maxReflections)
    {
        RayShootEvent? first = null;
        var best = double.MaxValue;
        var index = 0;
        foreach (var item in geometry)
        {
            var faces = item switch
            {
                Brep brep => brep.Faces.Select((f, i) => (Face: (Surface)f, Index: i)),
                Surface surface => [(surface, -1)],
                _ => []
            };
            foreach (var (face, faceIndex) in faces)
            {
                var t = MeshRay(face.ToMesh(MeshingParameters.Default), ray);
                if (t >= 0 && t < best)
                {
                    best = t;
                    first = new RayShootEvent { Point = ray.PointAt(t), GeometryIndex = index, BrepFaceIndex = faceIndex };
                }
            }
            index++;
        }
        return first is null ? null : [first];
    }

    // Möller–Trumbore.
    private static bool RayTriangle(Ray3d ray, Point3d a, Point3d b, Point3d c, out double t)
    {
        t = 0;
        var e1 = b - a;
        var e2 = c - a;
        var p = Vector3d.CrossProduct(ray.Direction, e2);
        var det = e1 * p;
        if (Math.Abs(det) < 1e-15) return false;
        var inverse = 1 / det;
        var s = ray.Position - a;
        var u = (s * p) * inverse;
        if (u < 0 || u > 1) return false;
        var q = Vector3d.CrossProduct(s, e1);
        var v = (ray.Direction * q) * inverse;
        if (v < 0 || u + v > 1) return false;
        t = (e2 * q) * inverse;
        return t >= 0;
    }
}
