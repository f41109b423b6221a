/*
 * Maps between the domain and API Revit category enums by numeric value, not by name. Any value
 * the target enum does not define becomes that enum's Unset member.
 */
using System;

using Zalsavex.Data.External.V1;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

public static class DomainRevitCategoryToZalsavexMapper
{
    /// <summary>
    /// Enum.IsDefined is tested on the integer value. Undefined or combined values return
    /// RevitCategory.Unset instead of an out-of-range cast.
    /// </summary>
    public static RevitCategory ToZalsavex(DomainRevitCategory category) => Enum.IsDefined(typeof(RevitCategory), (int)category)
        ? (RevitCategory)category
        : RevitCategory.Unset;

    /// <summary>
    /// This is the mirror of ToZalsavex, so a value that exists in only one enum becomes Unset when
    /// converted to the other.
    /// </summary>
    public static DomainRevitCategory ToDomain(RevitCategory category) => Enum.IsDefined(typeof(DomainRevitCategory), (int)category)
        ? (DomainRevitCategory)category
        : DomainRevitCategory.Unset;
}
