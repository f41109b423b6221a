/*
 * String labels for the known external id types, one per host app, plus Unknown.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public static class DomainKnownExternalIdTypes
{
    public const string Revit = "Revit";

    public const string Rhino = "Rhino";
    
    public const string AutoCad = "AutoCad";

    public const string Unknown = "Unknown";
}
