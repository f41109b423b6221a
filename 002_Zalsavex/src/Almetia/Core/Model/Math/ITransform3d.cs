/*
 * A transform given both as a raw two-dimensional double matrix and as a Transform3d.
 */
using System;

namespace Almetia.Core.Model.Math
{
    public interface ITransform3d
    {
        double[,] TransformMatrix();

        Transform3d Transform();
    }
}
