// Stand-in for Revit's API (RevitAPI): namespaces the add-in imports without using a type from them
// (Autodesk.Revit.Creation, DB.Visual, DB.Extensibility), and the one type used from DB.Analysis.
// Written from the add-in's usings only.
namespace Autodesk.Revit.Creation
{
    internal static class CreationNamespace
    {
    }
}

namespace Autodesk.Revit.DB.Analysis
{
    public class MassLevelData : Element
    {
    }
}

namespace Autodesk.Revit.DB.Visual
{
    internal static class VisualNamespace
    {
    }
}

namespace Autodesk.Revit.DB.Extensibility
{
    internal static class ExtensibilityNamespace
    {
    }
}
