namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A colour with channels from 0 to 1; ColorSpace is one of the DomainBaseColorSpace values.
/// </summary>
public class DomainBaseColor
{
    public double R { get; set; }

    public double G { get; set; }

    public double B { get; set; }

    public int ColorSpace { get; set; }

    public double Opacity { get; set; } = 1.0;
}
