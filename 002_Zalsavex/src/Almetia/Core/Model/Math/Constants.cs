/*
 * The tolerance CoordinateSystem3d uses when checking squared axis lengths.
 */
namespace Almetia.Core.Model.Math;

public sealed class Constants
{
    public const double PositionalTolerance = 1e-6;
}
