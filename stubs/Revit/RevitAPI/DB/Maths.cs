// Stand-in for Revit's API (RevitAPI): points, vectors, transforms and boxes, with real maths.
// Written from the add-in's calls only; lengths are in feet as the add-in assumes.
using System;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        private const double Tolerance = 1e-9;

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double this[int index] => index switch { 0 => X, 1 => Y, 2 => Z, _ => throw new ArgumentOutOfRangeException(nameof(index)) };

        public XYZ Add(XYZ source) => new XYZ(X + source.X, Y + source.Y, Z + source.Z);
        public XYZ Subtract(XYZ source) => new XYZ(X - source.X, Y - source.Y, Z - source.Z);
        public XYZ Multiply(double value) => new XYZ(X * value, Y * value, Z * value);
        public XYZ Divide(double value) => new XYZ(X / value, Y / value, Z / value);
        public XYZ Negate() => new XYZ(-X, -Y, -Z);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public bool IsZeroLength() => GetLength() < Tolerance;
        public double DistanceTo(XYZ source) => Subtract(source).GetLength();
        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public XYZ CrossProduct(XYZ source) => new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);

        public XYZ Normalize()
        {
            var length = GetLength();
            return length < Tolerance ? Zero : Divide(length);
        }

        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, Tolerance);
        public bool IsAlmostEqualTo(XYZ source, double tolerance) =>
            Math.Abs(X - source.X) <= tolerance && Math.Abs(Y - source.Y) <= tolerance && Math.Abs(Z - source.Z) <= tolerance;

        public static XYZ operator +(XYZ left, XYZ right) => left.Add(right);
        public static XYZ operator -(XYZ left, XYZ right) => left.Subtract(right);
        public static XYZ operator -(XYZ source) => source.Negate();
        public static XYZ operator *(XYZ left, double value) => left.Multiply(value);
        public static XYZ operator *(double value, XYZ right) => right.Multiply(value);
        public static XYZ operator /(XYZ left, double value) => left.Divide(value);

        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class UV
    {
        public UV() : this(0, 0)
        {
        }

        public UV(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; }
        public double V { get; }

        public override string ToString() => $"({U}, {V})";
    }

    /// <summary>An affine transform: three basis vectors and an origin.</summary>
    public class Transform
    {
        private Transform(XYZ basisX, XYZ basisY, XYZ basisZ, XYZ origin)
        {
            BasisX = basisX;
            BasisY = basisY;
            BasisZ = basisZ;
            Origin = origin;
        }

        public static Transform Identity => new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, XYZ.Zero);

        public XYZ BasisX { get; set; }
        public XYZ BasisY { get; set; }
        public XYZ BasisZ { get; set; }
        public XYZ Origin { get; set; }

        public bool IsIdentity =>
            BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) && BasisZ.IsAlmostEqualTo(XYZ.BasisZ) && Origin.IsZeroLength();

        public double Scale => BasisX.GetLength();

        private double Determinant => BasisX.DotProduct(BasisY.CrossProduct(BasisZ));

        public Transform Inverse
        {
            get
            {
                var det = Determinant;
                if (Math.Abs(det) < 1e-12)
                {
                    throw new Exceptions.InvalidOperationException("The transform is not invertible.");
                }

                // Rows of the inverse linear part are the cross products of the columns over the determinant.
                var r0 = BasisY.CrossProduct(BasisZ).Divide(det);
                var r1 = BasisZ.CrossProduct(BasisX).Divide(det);
                var r2 = BasisX.CrossProduct(BasisY).Divide(det);
                var bx = new XYZ(r0.X, r1.X, r2.X);
                var by = new XYZ(r0.Y, r1.Y, r2.Y);
                var bz = new XYZ(r0.Z, r1.Z, r2.Z);
                var inverse = new Transform(bx, by, bz, XYZ.Zero);
                inverse.Origin = inverse.OfVector(Origin).Negate();
                return inverse;
            }
        }

        public bool AlmostEqual(Transform right) =>
            BasisX.IsAlmostEqualTo(right.BasisX) && BasisY.IsAlmostEqualTo(right.BasisY) && BasisZ.IsAlmostEqualTo(right.BasisZ) && Origin.IsAlmostEqualTo(right.Origin);

        public static Transform CreateTranslation(XYZ vector) => new Transform(XYZ.BasisX, XYZ.BasisY, XYZ.BasisZ, vector);

        public XYZ OfPoint(XYZ point) => OfVector(point).Add(Origin);

        public XYZ OfVector(XYZ vector) =>
            BasisX.Multiply(vector.X).Add(BasisY.Multiply(vector.Y)).Add(BasisZ.Multiply(vector.Z));

        /// <summary>This transform applied after <paramref name="right"/>.</summary>
        public Transform Multiply(Transform right) =>
            new Transform(OfVector(right.BasisX), OfVector(right.BasisY), OfVector(right.BasisZ), OfPoint(right.Origin));
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV()
        {
        }

        public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
        {
            Min = new UV(minU, minV);
            Max = new UV(maxU, maxV);
        }

        public UV Min { get; set; } = new UV();
        public UV Max { get; set; } = new UV();
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint)
        {
            MinimumPoint = minimumPoint;
            MaximumPoint = maximumPoint;
        }

        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }

        public bool IsEmpty => MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;

        public bool Intersects(Outline other, double tolerance) =>
            MinimumPoint.X <= other.MaximumPoint.X + tolerance && other.MinimumPoint.X <= MaximumPoint.X + tolerance &&
            MinimumPoint.Y <= other.MaximumPoint.Y + tolerance && other.MinimumPoint.Y <= MaximumPoint.Y + tolerance &&
            MinimumPoint.Z <= other.MaximumPoint.Z + tolerance && other.MinimumPoint.Z <= MaximumPoint.Z + tolerance;

        public bool Contains(XYZ point, double tolerance) =>
            point.X >= MinimumPoint.X - tolerance && point.X <= MaximumPoint.X + tolerance &&
            point.Y >= MinimumPoint.Y - tolerance && point.Y <= MaximumPoint.Y + tolerance &&
            point.Z >= MinimumPoint.Z - tolerance && point.Z <= MaximumPoint.Z + tolerance;

        public void AddPoint(XYZ point)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, point.X), Math.Min(MinimumPoint.Y, point.Y), Math.Min(MinimumPoint.Z, point.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, point.X), Math.Max(MaximumPoint.Y, point.Y), Math.Max(MaximumPoint.Z, point.Z));
        }
    }

    public class Plane : GeometryObject
    {
        private Plane(XYZ normal, XYZ origin)
        {
            Normal = normal.Normalize();
            Origin = origin;
            XVec = Math.Abs(Normal.Z) < 0.9 ? XYZ.BasisZ.CrossProduct(Normal).Normalize() : Normal.CrossProduct(XYZ.BasisX).CrossProduct(Normal).Normalize();
            YVec = Normal.CrossProduct(XVec);
        }

        public XYZ Normal { get; }
        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }

        /// <summary>
        /// In this stub a zero-length normal gives a zero Normal with no error; Revit rejects such
        /// a normal with an exception.
        /// </summary>
        public static Plane CreateByNormalAndOrigin(XYZ normal, XYZ origin) => new Plane(normal, origin);
    }

    public class Color
    {
        public Color(byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }

        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
    }
}
