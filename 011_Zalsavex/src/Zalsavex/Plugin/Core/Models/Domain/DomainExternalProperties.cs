namespace Zalsavex.Plugin.Core.Models.Domain;

/// <summary>
/// Host-application data of an object; each part is present only for the objects it applies to.
/// </summary>
public class DomainExternalProperties
{
    public DomainCommonTopLevelAsset? CommonTopLevelAsset { get; set; }

    public DomainRevitObjectBaseData? RevitObjectBase { get; set; }

    public DomainRevitSymbolMetadataData? RevitSymbolMetadata { get; set; }

    public DomainRevitCategoryValueData? RevitCategoryValue { get; set; }

    public DomainRevitFamilyTypeData? RevitFamilyType { get; set; }

    public DomainRevitViewMetadata? RevitViewMetadata { get; set; }

    public DomainRevitViewSheetMetadata? RevitViewSheetMetadata { get; set; }

    public DomainRevitViewSheetInstanceMetadata? RevitViewSheetInstanceMetadata { get; set; }

    public DomainRhinoObjectBaseData? RhinoObjectBase { get; set; }
}
