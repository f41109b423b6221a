namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A drawing scale: the numeric factor and its display text (for example 100 and "1 : 100").
/// </summary>
public class DomainScale
{
    public DomainScale(double? factor, string scaleString)
    {
        Factor = factor;
        ScaleString = scaleString;
    }

    public double? Factor { get; }

    public string ScaleString { get; }
}
