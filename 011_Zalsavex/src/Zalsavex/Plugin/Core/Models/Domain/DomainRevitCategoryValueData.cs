/*
 * Holds the Revit category of an element for its external properties.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public class DomainRevitCategoryValueData
{
    public DomainRevitCategory Value { get; set; }
}
