/*
 * Supplies a default settings node, typed only as object.
 */
using Zalsavex.Plugin.Core.Models.UserSettings;

namespace Zalsavex.Plugin.Core.Options;

internal interface IDefaultSettingsProvider
{
    object GetSettingsNode();
}
