// Stand-in for RhinoCommon's Rhino.Geometry.Transform: a 4x4 matrix (row-major, M[row][column]) with real maths.
namespace Rhino.Geometry;

public enum TransformRigidType { RigidReflection = -1, NotRigid = 0, Rigid = 1 }

public partial struct Transform : IEquatable<Transform>
{
    public double M00, M01, M02, M03;
    public double M10, M11, M12, M13;
    public double M20, M21, M22, M23;
    public double M30, M31, M32, M33;

    /// <summary>A transform with the given value on the diagonal and zeros elsewhere.</summary>
    public Transform(double diagonalValue) : this()
    {
        M00 = M11 = M22 = M33 = diagonalValue;
    }

    public static Transform Identity => new(1.0);
    public static Transform ZeroTransformation => new(0.0);

    public double this[int row, int column]
    {
        readonly get => (row * 4 + column) switch
        {
            0 => M00, 1 => M01, 2 => M02, 3 => M03,
            4 => M10, 5 => M11, 6 => M12, 7 => M13,
            8 => M20, 9 => M21, 10 => M22, 11 => M23,
            12 => M30, 13 => M31, 14 => M32, 15 => M33,
            _ => throw new IndexOutOfRangeException()
        };
        set
        {
            switch (row * 4 + column)
            {
                case 0: M00 = value; break; case 1: M01 = value; break; case 2: M02 = value; break; case 3: M03 = value; break;
                case 4: M10 = value; break; case 5: M11 = value; break; case 6: M12 = value; break; case 7: M13 = value; break;
                case 8: M20 = value; break; case 9: M21 = value; break; case 10: M22 = value; break; case 11: M23 = value; break;
                case 12: M30 = value; break; case 13: M31 = value; break; case 14: M32 = value; break; case 15: M33 = value; break;
                default: throw new IndexOutOfRangeException();
            }
        }
    }

    public readonly bool IsIdentity => Equals(Identity);

    /// <summary>The determinant of the upper 3 x 3 (linear) part; negative for a mirroring transform.</summary>
    public readonly double Determinant =>
        M00 * (M11 * M22 - M12 * M21) - M01 * (M10 * M22 - M12 * M20) + M02 * (M10 * M21 - M11 * M20);

    /// <summary>Rigid: rotation and translation; RigidReflection: with a mirror; NotRigid: scales, shears or projects.</summary>
    public readonly TransformRigidType IsRigid(double tolerance)
    {
        if (Math.Abs(M30) > tolerance || Math.Abs(M31) > tolerance || Math.Abs(M32) > tolerance || Math.Abs(M33 - 1) > tolerance)
        {
            return TransformRigidType.NotRigid;
        }
        var columns = new[] { new Vector3d(M00, M10, M20), new Vector3d(M01, M11, M21), new Vector3d(M02, M12, M22) };
        for (var i = 0; i < 3; i++)
        {
            if (Math.Abs(columns[i].Length - 1) > tolerance) return TransformRigidType.NotRigid;
            for (var j = i + 1; j < 3; j++)
            {
                if (Math.Abs(columns[i] * columns[j]) > tolerance) return TransformRigidType.NotRigid;
            }
        }
        // Determinant here covers only the 3x3 part. RhinoCommon's covers the whole 4x4 matrix,
        // and the two agree only when the bottom row is 0, 0, 0, 1, which the check above already
        // ensures.
        return Determinant > 0 ? TransformRigidType.Rigid : TransformRigidType.RigidReflection;
    }
    public readonly bool IsValid
    {
        get
        {
            for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) if (!RhinoMath.IsValidDouble(this[r, c])) return false;
            return true;
        }
    }

    public static Transform Translation(Vector3d motion) => Translation(motion.X, motion.Y, motion.Z);

    public static Transform Translation(double dx, double dy, double dz)
    {
        var t = Identity;
        t.M03 = dx; t.M13 = dy; t.M23 = dz;
        return t;
    }

    public static Transform Scale(Point3d anchor, double scaleFactor) => Scale(new Plane(anchor, Vector3d.XAxis, Vector3d.YAxis), scaleFactor, scaleFactor, scaleFactor);

    public static Transform Scale(Plane plane, double xScale, double yScale, double zScale)
    {
        var s = Identity;
        s.M00 = xScale; s.M11 = yScale; s.M22 = zScale;
        return ChangeBasis(plane, Plane.WorldXY) * s * ChangeBasis(Plane.WorldXY, plane);
    }

    /// <summary>
    /// Maps coordinates relative to plane0 to coordinates relative to plane1: a point with coordinates (u, v, w)
    /// in plane0's frame gets the coordinates of the same world point in plane1's frame.
    /// </summary>
    public static Transform ChangeBasis(Plane plane0, Plane plane1)
    {
        // From plane0 coordinates to world, then from world to plane1 coordinates.
        var toWorld = FrameToWorld(plane0);
        var fromWorld = FrameToWorld(plane1);
        return fromWorld.TryGetInverse(out var inverse) ? inverse * toWorld : ZeroTransformation;
    }

    private static Transform FrameToWorld(Plane plane)
    {
        var t = Identity;
        t.M00 = plane.XAxis.X; t.M01 = plane.YAxis.X; t.M02 = plane.ZAxis.X; t.M03 = plane.Origin.X;
        t.M10 = plane.XAxis.Y; t.M11 = plane.YAxis.Y; t.M12 = plane.ZAxis.Y; t.M13 = plane.Origin.Y;
        t.M20 = plane.XAxis.Z; t.M21 = plane.YAxis.Z; t.M22 = plane.ZAxis.Z; t.M23 = plane.Origin.Z;
        return t;
    }

    /// <summary>Gauss-Jordan inversion with partial pivoting.</summary>
    public readonly bool TryGetInverse(out Transform inverseTransform)
    {
        var a = new double[4, 8];
        for (var r = 0; r < 4; r++)
        {
            for (var c = 0; c < 4; c++) a[r, c] = this[r, c];
            a[r, 4 + r] = 1;
        }
        for (var col = 0; col < 4; col++)
        {
            var pivot = col;
            for (var r = col + 1; r < 4; r++) if (Math.Abs(a[r, col]) > Math.Abs(a[pivot, col])) pivot = r;
            if (Math.Abs(a[pivot, col]) < 1e-300)
            {
                inverseTransform = ZeroTransformation;
                return false;
            }
            if (pivot != col) for (var c = 0; c < 8; c++) (a[col, c], a[pivot, c]) = (a[pivot, c], a[col, c]);
            var p = a[col, col];
            for (var c = 0; c < 8; c++) a[col, c] /= p;
            for (var r = 0; r < 4; r++)
            {
                if (r == col) continue;
                var f = a[r, col];
                if (f == 0) continue;
                for (var c = 0; c < 8; c++) a[r, c] -= f * a[col, c];
            }
        }
        inverseTransform = new Transform();
        for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) inverseTransform[r, c] = a[r, 4 + c];
        return true;
    }

    public static Transform operator *(Transform a, Transform b)
    {
        var m = new Transform();
        for (var r = 0; r < 4; r++)
            for (var c = 0; c < 4; c++)
                m[r, c] = a[r, 0] * b[0, c] + a[r, 1] * b[1, c] + a[r, 2] * b[2, c] + a[r, 3] * b[3, c];
        return m;
    }

    public static bool operator ==(Transform a, Transform b) => a.Equals(b);
    public static bool operator !=(Transform a, Transform b) => !a.Equals(b);

    public readonly bool Equals(Transform other)
    {
        for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) if (this[r, c] != other[r, c]) return false;
        return true;
    }

    public override readonly bool Equals(object? obj) => obj is Transform t && Equals(t);

    public override readonly int GetHashCode()
    {
        var hash = new HashCode();
        for (var r = 0; r < 4; r++) for (var c = 0; c < 4; c++) hash.Add(this[r, c]);
        return hash.ToHashCode();
    }
}
