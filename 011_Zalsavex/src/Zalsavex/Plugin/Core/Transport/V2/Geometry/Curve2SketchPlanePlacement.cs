/*
 * Maps world-space points and directions into a workplane's 2D frame, and turns a workplane into a
 * placement coordinate system component. ProjectPoint subtracts the workplane origin and then
 * takes dot products with the X and Y axes. ProjectDirection takes the same dot products without
 * the origin shift. Both use the axes as given without normalizing them, so 2D lengths equal 3D
 * lengths only for unit axes. ToCoordinateSystem3Component stores the origin, X axis and normal,
 * normalizing the two vectors first.
 */
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Domain.Geometry;
using Zalsavex.Plugin.Core.Models.Domain;
using System;

namespace Zalsavex.Plugin.Core.Transport.V2.Geometry;

/// <summary>
/// Projects 3D sketch geometry into the local 2D frame of a sketch plane.
/// </summary>
public static class Curve2SketchPlanePlacement {
    public static (double X, double Y) ProjectPoint(
        DomainWorkplane workplane,
        double x,
        double y,
        double z) {
        workplane.ThrowIfNull(nameof(workplane));

        // Example: origin (1,2,3), X axis (1,0,0), Y axis (0,1,0) and point (4,6,3) give relative
        // (3,4,0) and 2D (3,4); any offset along the normal is dropped.
        double relativeX = x - workplane.Origin.X;
        double relativeY = y - workplane.Origin.Y;
        double relativeZ = z - workplane.Origin.Z;
        return (
            relativeX * workplane.XAxis.X +
            relativeY * workplane.XAxis.Y +
            relativeZ * workplane.XAxis.Z,
            relativeX * workplane.YAxis.X +
            relativeY * workplane.YAxis.Y +
            relativeZ * workplane.YAxis.Z);
    }

    public static (double X, double Y) ProjectDirection(
        DomainWorkplane workplane,
        double x,
        double y,
        double z) {
        workplane.ThrowIfNull(nameof(workplane));

        // There is no origin subtraction here because a direction does not depend on where the
        // plane sits, so this is used for arc and ellipse axes, not positions.
        return (
            x * workplane.XAxis.X + y * workplane.XAxis.Y + z * workplane.XAxis.Z,
            x * workplane.YAxis.X + y * workplane.YAxis.Y + z * workplane.YAxis.Z);
    }

    /// <summary>
    /// Builds the coordinate system component from the workplane's origin, X axis and normal.
    /// </summary>
    public static Zalsavex.Data.Model.V1.CoordinateSystem3 ToCoordinateSystem3Component(
        DomainWorkplane workplane) {
        workplane.ThrowIfNull(nameof(workplane));

        return new Zalsavex.Data.Model.V1.CoordinateSystem3 {
            CoordinateSystem = new Zalsavex.Data.Geometry.V1.CoordinateSystem3 {
                Origin = new Zalsavex.Data.Geometry.V1.Point3 {
                    X = workplane.Origin.X,
                    Y = workplane.Origin.Y,
                    Z = workplane.Origin.Z
                },
                XAxis = ToUnitVector3(workplane.XAxis),
                ZAxis = ToUnitVector3(workplane.Normal)
            }
        };
    }

    private static UnitVector3 ToUnitVector3(DomainPoint3D vector) {
        double length = Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z);
        // This throws rather than returning null, so a near-zero X axis or normal aborts the whole
        // component build; normal (0,0,2) becomes (0,0,1), but (0,0,1e-11) throws.
        if (length < 1e-10) {
            throw new ArgumentException("Placement axis must be non-zero.", nameof(vector));
        }

        return new UnitVector3 {
            X = vector.X / length,
            Y = vector.Y / length,
            Z = vector.Z / length
        };
    }
}
