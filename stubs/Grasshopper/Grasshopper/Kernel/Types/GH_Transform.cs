// Stand-in for Grasshopper (stubs/Grasshopper): a transformation item. From text it takes 16 numbers (row by row,
// separated by commas or spaces) or one of "identity", "translate x,y,z", "scale f".
using System;
using System.Globalization;
using System.Linq;
using Rhino.Geometry;

namespace Grasshopper.Kernel.Types
{
    public sealed class GH_Transform : GH_Goo<Transform>
    {
        public GH_Transform() => m_value = Transform.Identity;

        public GH_Transform(Transform value) : base(value)
        {
        }

        public override bool IsValid => m_value.IsValid;

        public override string TypeName => "Transform";

        public override string TypeDescription => "A 4x4 transformation matrix";

        public override IGH_Goo Duplicate() => new GH_Transform(m_value);

        public override bool CastFrom(object source)
        {
            switch (source)
            {
                case Transform transform:
                    m_value = transform;
                    return true;
                case string text:
                    return TryParse(text.Trim(), out m_value);
                default:
                    return false;
            }
        }

        public override bool CastTo<Q>(ref Q target)
        {
            if (typeof(Q).IsAssignableFrom(typeof(Transform)))
            {
                target = (Q)(object)m_value;
                return true;
            }

            return false;
        }

        private static bool TryParse(string text, out Transform transform)
        {
            transform = Transform.Identity;
            var words = text.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
            var numbers = words.Skip(words.Length > 0 && char.IsLetter(words[0][0]) ? 1 : 0)
                .Select(w => double.TryParse(w, NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : double.NaN).ToArray();
            if (numbers.Any(double.IsNaN))
            {
                return false;
            }

            switch (words.FirstOrDefault()?.ToLowerInvariant())
            {
                case "identity" when numbers.Length == 0:
                    return true;
                case "translate" when numbers.Length == 3:
                    transform = Transform.Translation(new Vector3d(numbers[0], numbers[1], numbers[2]));
                    return true;
                case "scale" when numbers.Length == 1:
                    transform = Transform.Scale(Point3d.Origin, numbers[0]);
                    return true;
                default:
                    if (numbers.Length != 16)
                    {
                        return false;
                    }

                    for (var i = 0; i < 16; i++)
                    {
                        transform[i / 4, i % 4] = numbers[i];
                    }

                    return true;
            }
        }
    }
}
