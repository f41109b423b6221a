namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A rendered view, like a sheet image, with an optional drawing scale.
/// </summary>
public class DomainViewAsset : DomainStaticAsset
{
    public DomainScale? Scale { get; set; }
}
