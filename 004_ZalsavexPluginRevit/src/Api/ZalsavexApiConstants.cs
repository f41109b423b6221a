/*
 * Names of the plugin API assembly, without and with its file extension.
 */
namespace Zalsavex.Plugin.Revit.Api;

public static class ZalsavexApiConstants
{
    public const string ZalsavexApiDllName = "Zalsavex.Plugin.Revit.Api";
    public const string ZalsavexApiDllNameWithExtension = "Zalsavex.Plugin.Revit.Api.dll";
}
