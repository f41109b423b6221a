namespace Zalsavex.Plugin.Revit;

public static class RevitConstants
{
    public const string VendorId = "Zalsavex";
    /// <summary>
    /// App and pane GUIDs identify the add-in and its dockable pane to the host. Changing them
    /// breaks their registration.
    /// </summary>
    public const string ZalsavexPluginAppGuid = "7bccec55-98f4-4099-bb15-3d83607a8b1f";
    public const string ZalsavexPaneGuid = "3F22AB38-7B44-4005-94EA-DBDFBD9F2E60";
    public const string AppName = "Revit";
    public const string TargetVersion = "2026";

    /// <summary>
    /// Name of the element parameter that holds the Zalsavex id.
    /// </summary>
    public const string ZalsavexIdParameterName = "ZalsavexId";

    /// <summary>
    /// Zalsavex Publishing view name
    /// </summary>
    public const string ZalsavexPublishViewName = "Zalsavex 3D View";
    public const string ZalsavexSheetSetName = "Zalsavex Views/Sheets Set";
}
