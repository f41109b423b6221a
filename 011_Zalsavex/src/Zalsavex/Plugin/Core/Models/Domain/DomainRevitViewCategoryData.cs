/*
 * One category's override in a view: visibility and a DetailLevel coded as in
 * DomainRevitViewMetadata.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public class DomainRevitViewCategoryData
{
    public bool Visibility { get; set; }

    public int DetailLevel { get; set; }
}
