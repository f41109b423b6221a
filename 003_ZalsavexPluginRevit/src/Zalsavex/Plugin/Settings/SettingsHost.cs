/*
 * Identifies which host a settings set belongs to; Generic is the zero default.
 */
namespace Zalsavex.Plugin.Settings;

public enum SettingsHost
{
  Generic,
  Revit,
  Rhino,
  Grasshopper,
  Dynamo
}
