using Almetia.Core.Model.Geometry;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.Converters;

public static class PointConverter
{
    /// <summary>
    /// The coordinates only; the unit is read separately (see <see cref="UnitConverter"/>).
    /// </summary>
    public static DomainPoint3D ToDomain(this Point almetiaPoint)
    {
        almetiaPoint.ThrowIfNull(nameof(almetiaPoint));
        return new DomainPoint3D(almetiaPoint.X, almetiaPoint.Y, almetiaPoint.Z);
    }

    public static Point ToAlmetia(this DomainPoint3D point, DomainUnit unit)
    {
        // Coordinates are copied without scaling; the unit is only a label, and an unmapped unit
        // becomes Unit.None.
        return new Point
        {
            X = point.X,
            Y = point.Y,
            Z = point.Z,
            Unit = UnitConverter.ToAlmetia(unit)
        };
    }
}
