/*
 * Kinds of model change: added, removed, or components changed. Added is the zero value.
 */
namespace Zalsavex.Plugin.Core;

public enum ModelsChangeType
{
    Added,
    Removed,
    ComponentsChanged
}
