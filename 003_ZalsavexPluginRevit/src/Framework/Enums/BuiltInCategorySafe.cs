using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Framework.Enums;

/// <summary>
/// Revit categories that the exporters name by a stable name of their own (StairsExporter hides runs and supports
/// with the publishing view's category visibility).
/// </summary>
internal static class BuiltInCategorySafe
{
    public const BuiltInCategory StairsRun = BuiltInCategory.OST_StairsRuns;

    public const BuiltInCategory StairsSupport = BuiltInCategory.OST_StairsSupports;
}
