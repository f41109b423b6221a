/*
 * Identifies which host application settings belong to, from Generic as zero through Dynamo as
 * four.
 */
namespace Zalsavex.Plugin.Settings
{
    public enum SettingsHost
    {
        Generic = 0,

        Revit = 1,

        Rhino = 2,

        Grasshopper = 3,

        Dynamo = 4,
    }
}
