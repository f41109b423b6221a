// Stand-in for RhinoCommon's Rhino.RhinoMath and Rhino.UnitSystem: tolerances, unset values, CRC32 and unit scales.
namespace Rhino;

public enum UnitSystem
{
    None = 0,
    Angstroms = 12,
    Nanometers = 13,
    Microns = 1,
    Millimeters = 2,
    Centimeters = 3,
    Decimeters = 14,
    Meters = 4,
    Dekameters = 15,
    Hectometers = 16,
    Kilometers = 5,
    Megameters = 17,
    Gigameters = 18,
    Microinches = 6,
    Mils = 7,
    Inches = 8,
    Feet = 9,
    Yards = 19,
    Miles = 10,
    PrinterPoints = 20,
    PrinterPicas = 21,
    NauticalMiles = 22,
    AstronomicalUnits = 23,
    LightYears = 24,
    Parsecs = 25,
    CustomUnits = 11,
    Unset = 255
}

public static partial class RhinoMath
{
    public const double UnsetValue = -1.23432101234321e+308;
    public const double ZeroTolerance = 2.3283064365386962890625e-10;

    public static bool IsValidDouble(double x) => x != UnsetValue && !double.IsNaN(x) && !double.IsInfinity(x) && Math.Abs(x) < 1e308;
    public static bool EpsilonEquals(double x, double y, double epsilon) => Math.Abs(x - y) <= epsilon || (double.IsNaN(x) && double.IsNaN(y));
    public static double ToRadians(double degrees) => degrees * Math.PI / 180.0;

    private static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
    {
        var c = (uint)n;
        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    /// <summary>CRC-32 (the zlib polynomial) of the bytes, continuing from currentRemainder.</summary>
    public static uint CRC32(uint currentRemainder, byte[] buffer)
    {
        var crc = currentRemainder ^ 0xFFFFFFFFu;
        foreach (var b in buffer) crc = CrcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
        return crc ^ 0xFFFFFFFFu;
    }

    public static uint CRC32(uint currentRemainder, int value) => CRC32(currentRemainder, BitConverter.GetBytes(value));
    public static uint CRC32(uint currentRemainder, uint value) => CRC32(currentRemainder, BitConverter.GetBytes(value));
    public static uint CRC32(uint currentRemainder, double value) => CRC32(currentRemainder, BitConverter.GetBytes(value));

    /// <summary>Metres per unit of each unit system (none and custom units count as metres).</summary>
    internal static double MetersPerUnit(UnitSystem unit) => unit switch
    {
        UnitSystem.Angstroms => 1e-10,
        UnitSystem.Nanometers => 1e-9,
        UnitSystem.Microns => 1e-6,
        UnitSystem.Millimeters => 1e-3,
        UnitSystem.Centimeters => 1e-2,
        UnitSystem.Decimeters => 1e-1,
        UnitSystem.Meters => 1.0,
        UnitSystem.Dekameters => 1e1,
        UnitSystem.Hectometers => 1e2,
        UnitSystem.Kilometers => 1e3,
        UnitSystem.Megameters => 1e6,
        UnitSystem.Gigameters => 1e9,
        UnitSystem.Microinches => 2.54e-8,
        UnitSystem.Mils => 2.54e-5,
        UnitSystem.Inches => 0.0254,
        UnitSystem.Feet => 0.3048,
        UnitSystem.Yards => 0.9144,
        UnitSystem.Miles => 1609.344,
        UnitSystem.PrinterPoints => 0.0254 / 72,
        UnitSystem.PrinterPicas => 0.0254 / 6,
        UnitSystem.NauticalMiles => 1852.0,
        UnitSystem.AstronomicalUnits => 1.495978707e11,
        UnitSystem.LightYears => 9.4607304725808e15,
        UnitSystem.Parsecs => 3.08567758149137e16,
        _ => 1.0
    };

    /// <summary>The factor that turns a length in the first unit system into the second, e.g. metres to millimetres is 1000.</summary>
    public static double UnitScale(UnitSystem from, UnitSystem to) => MetersPerUnit(from) / MetersPerUnit(to);
}
