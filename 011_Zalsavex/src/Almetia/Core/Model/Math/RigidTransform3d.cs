namespace Almetia.Core.Model.Math
{
    /// <summary>
    /// A rotation followed by a translation. Built from a coordinate system it maps local
    /// coordinates to the parent: the columns of the rotation are the system's X, Y and Z axes and
    /// the translation is its origin.
    /// </summary>
    public sealed class RigidTransform3d : ITransform3d
    {
        private readonly double[,] rotation;
        private readonly double[] translation;

        public RigidTransform3d(CoordinateSystem3d coordinateSystem)
        {
            var x = coordinateSystem.XAxis;
            var y = coordinateSystem.YAxis;
            var z = coordinateSystem.ZAxis;
            rotation = new[,]
            {
                { x.X, y.X, z.X },
                { x.Y, y.Y, z.Y },
                { x.Z, y.Z, z.Z },
            };
            var origin = coordinateSystem.Origin;
            translation = new[] { origin.X, origin.Y, origin.Z };
        }

        private RigidTransform3d(double[,] rotation, double[] translation)
        {
            this.rotation = rotation;
            this.translation = translation;
        }

        /// <summary>
        /// The inverse of a rigid transform is the transposed rotation with the translation
        /// rotated back and negated.
        /// </summary>
        public ITransform3d Invert()
        {
            var transposed = new double[3, 3];
            var inverseTranslation = new double[3];
            for (var row = 0; row < 3; row++)
            {
                for (var column = 0; column < 3; column++)
                {
                    transposed[row, column] = rotation[column, row];
                    inverseTranslation[row] -= rotation[column, row] * translation[column];
                }
            }
            return new RigidTransform3d(transposed, inverseTranslation);
        }

        public double[,] TransformMatrix()
        {
            var matrix = new double[4, 4];
            for (var row = 0; row < 3; row++)
            {
                for (var column = 0; column < 3; column++)
                {
                    matrix[row, column] = rotation[row, column];
                }
                matrix[row, 3] = translation[row];
            }
            matrix[3, 3] = 1;
            return matrix;
        }

        public Transform3d Transform() => new(TransformMatrix());
    }
}
