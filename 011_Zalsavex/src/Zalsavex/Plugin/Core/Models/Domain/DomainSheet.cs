namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// A drawing sheet. Besides the sheet entity it is published as its image, its drawing content and,
/// with a title block type, its title block; each has its own id here.
/// </summary>
public class DomainSheet : DomainStaticAsset
{
    public string? SheetName { get; set; }

    public string? SheetNumber { get; set; }

    public Guid ImageId { get; set; }

    public Guid DrawingContentId { get; set; }

    public Guid TitleBlockId { get; set; }

    public Guid TitleBlockTypeId { get; set; }

    public double? TitleBlockWidthMeters { get; set; }

    public double? TitleBlockHeightMeters { get; set; }
}
