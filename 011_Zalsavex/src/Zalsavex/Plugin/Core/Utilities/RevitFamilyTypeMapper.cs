/*
 * Builds Revit family/type data from two names. It returns null only when both names are null or
 * blank.
 */
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Utilities;

public static class RevitFamilyTypeMapper
{
    public static DomainRevitFamilyTypeData? ToDomain(string familyName, string typeName)
    {
        if (string.IsNullOrWhiteSpace(familyName) && string.IsNullOrWhiteSpace(typeName))
        {
            return null;
        }

        // A single missing name becomes an empty string: ("Door", null) gives Family "Door" and
        // Type "".
        return new DomainRevitFamilyTypeData
        {
            Family = familyName ?? string.Empty,
            Type = typeName ?? string.Empty,
        };
    }
}
