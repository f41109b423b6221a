namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// Colour space values of DomainBaseColor.ColorSpace, as sent on the wire. 0 is the default of an
/// unset colour space.
/// </summary>
public static class DomainBaseColorSpace
{
    public const int Srgb = 0;
}
