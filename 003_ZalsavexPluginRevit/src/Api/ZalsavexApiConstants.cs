/*
 * Holds the API assembly name, and that same name with the .dll extension appended.
 */
namespace Zalsavex.Plugin.Revit.Api;

public static class ZalsavexApiConstants
{
  public const string ZalsavexApiDllName = "Zalsavex.Plugin.Revit.Api";
  public const string ZalsavexApiDllNameWithExtension = ZalsavexApiDllName + ".dll";
}
