namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A point or vector in 3D; a value, so copies never share state.
/// </summary>
public readonly struct DomainPoint3D
{
    public DomainPoint3D(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double X { get; }

    public double Y { get; }

    public double Z { get; }

    public DomainPoint3D Multiply(double factor) => new(X * factor, Y * factor, Z * factor);

    public double DistanceSquared(DomainPoint3D other)
    {
        var dx = X - other.X;
        var dy = Y - other.Y;
        var dz = Z - other.Z;
        return dx * dx + dy * dy + dz * dz;
    }

    /// <summary>
    /// True when every coordinate matches within the tolerance (see MathExtensions.IsEqualTo).
    /// </summary>
    public bool IsEqualTo(DomainPoint3D other, double tolerance = MathExtensions.ComparePrecision) =>
        X.IsEqualTo(other.X, tolerance) && Y.IsEqualTo(other.Y, tolerance) && Z.IsEqualTo(other.Z, tolerance);

    public override string ToString() => $"({X}, {Y}, {Z})";
}
