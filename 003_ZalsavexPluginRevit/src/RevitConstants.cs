/*
 * Fixed identifiers for the Revit add-in: the vendor id, the app and pane GUIDs, the host name and
 * target version, an id parameter name, and the names of the publish 3D view and the sheet set.
 */
namespace Zalsavex.Plugin.Revit;

public static class RevitConstants
{
  public const string VendorId = "Zalsavex";
  public const string ZalsavexPluginAppGuid = "7bccec55-98f4-4099-bb15-3d83607a8b1f";
  public const string ZalsavexPaneGuid = "3F22AB38-7B44-4005-94EA-DBDFBD9F2E60";
  public const string AppName = "Revit";
  public const string TargetVersion = "2024";
  public const string ZalsavexIdParameterName = "ZalsavexId";
  public const string ZalsavexPublishViewName = "Zalsavex 3D View";
  public const string ZalsavexSheetSetName = "Zalsavex Views/Sheets Set";
}
