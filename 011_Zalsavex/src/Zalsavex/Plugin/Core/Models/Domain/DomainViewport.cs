namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A view placed on a sheet: the view asset it shows, its scale and its box on the sheet.
/// </summary>
public class DomainViewport : DomainObject
{
    public Guid? ViewReferenceId { get; set; }

    public DomainScale? Scale { get; set; }

    public DomainOutline2? Bounds { get; set; }
}
