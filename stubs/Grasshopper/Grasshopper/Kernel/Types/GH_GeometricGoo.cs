// Stand-in for Grasshopper (stubs/Grasshopper): geometry items, holding RhinoCommon values. From text they take
// "point x,y,z", "line x,y,z x,y,z", "circle x,y,z r" and "arc x,y,z r degrees" (centre and radius, in the world XY
// plane through the centre, the arc from angle 0), "rectangle x,y,z x,y,z" (two corners, in the world XY plane through
// the first). A point casts to Rhino's point geometry; lines, arcs, circles and rectangles only to their own value.
using System;
using System.Globalization;
using System.Linq;
using Rhino;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public interface IGH_GeometricGoo : IGH_Goo
    {
        /// <summary>The id of the Rhino object the geometry was referenced from; empty for geometry made in Grasshopper.</summary>
        Guid ReferenceID { get; set; }
    }

    public abstract class GH_GeometricGoo<T> : GH_Goo<T>, IGH_GeometricGoo
    {
        public Guid ReferenceID { get; set; }

        public override bool IsValid => true;

        public override string TypeDescription => $"A {TypeName.ToLowerInvariant()}";

        public override bool CastFrom(object source)
        {
            switch (source)
            {
                case T value:
                    m_value = value;
                    return true;
                case string text:
                    var words = text.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var numbers = words.Skip(1).Select(w => w.Split(',').Select(n =>
                        double.TryParse(n, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToArray()).ToArray();
                    return words.Length > 0 && words[0].Equals(TypeName, StringComparison.OrdinalIgnoreCase)
                        && !numbers.Any(n => n.Any(double.IsNaN)) && Read(numbers, out m_value);
                default:
                    return false;
            }
        }

        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q).IsAssignableFrom(typeof(T)))
            {
                target = (Q)(object)m_value!;
                return true;
            }

            return false;
        }

        /// <summary>Reads the value from the text's number groups (each a comma-separated word).</summary>
        private protected abstract bool Read(double[][] numbers, out T value);

        private protected static Point3d ToPoint(double[] xyz) => new(xyz[0], xyz[1], xyz[2]);

        private protected static bool Shape(double[][] numbers, params int[] lengths) =>
            numbers.Select(n => n.Length).SequenceEqual(lengths);
    }

    public sealed class GH_Point : GH_GeometricGoo<Point3d>
    {
        public override string TypeName => "Point";

        public override IGH_Goo Duplicate() => new GH_Point { m_value = m_value, ReferenceID = ReferenceID };

        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q).IsAssignableFrom(typeof(Point)))
            {
                target = (Q)(object)new Point(m_value);
                return true;
            }

            return base.CastTo(ref target);
        }

        private protected override bool Read(double[][] numbers, out Point3d value)
        {
            value = Shape(numbers, 3) ? ToPoint(numbers[0]) : Point3d.Unset;
            return value.IsValid;
        }
    }

    public sealed class GH_Line : GH_GeometricGoo<Line>
    {
        public override string TypeName => "Line";

        public override IGH_Goo Duplicate() => new GH_Line { m_value = m_value, ReferenceID = ReferenceID };

        private protected override bool Read(double[][] numbers, out Line value)
        {
            value = Shape(numbers, 3, 3) ? new Line(ToPoint(numbers[0]), ToPoint(numbers[1])) : default;
            return value.IsValid;
        }
    }

    public sealed class GH_Circle : GH_GeometricGoo<Circle>
    {
        public override string TypeName => "Circle";

        public override IGH_Goo Duplicate() => new GH_Circle { m_value = m_value, ReferenceID = ReferenceID };

        private protected override bool Read(double[][] numbers, out Circle value)
        {
            value = Shape(numbers, 3, 1) ? new Circle(ToPoint(numbers[0]), numbers[1][0]) : default;
            return value.IsValid;
        }
    }

    public sealed class GH_Arc : GH_GeometricGoo<Arc>
    {
        public override string TypeName => "Arc";

        public override IGH_Goo Duplicate() => new GH_Arc { m_value = m_value, ReferenceID = ReferenceID };

        private protected override bool Read(double[][] numbers, out Arc value)
        {
            value = Shape(numbers, 3, 1, 1)
                ? new Arc(new Plane(ToPoint(numbers[0]), Vector3d.XAxis, Vector3d.YAxis), numbers[1][0], RhinoMath.ToRadians(numbers[2][0]))
                : default;
            return value.IsValid;
        }
    }

    public sealed class GH_Rectangle : GH_GeometricGoo<Rectangle3d>
    {
        public override string TypeName => "Rectangle";

        public override IGH_Goo Duplicate() => new GH_Rectangle { m_value = m_value, ReferenceID = ReferenceID };

        private protected override bool Read(double[][] numbers, out Rectangle3d value)
        {
            value = Shape(numbers, 3, 3)
                ? new Rectangle3d(new Plane(ToPoint(numbers[0]), Vector3d.XAxis, Vector3d.YAxis), ToPoint(numbers[0]), ToPoint(numbers[1]))
                : default;
            return value.X.Length != 0 && value.Y.Length != 0;
        }
    }
}
