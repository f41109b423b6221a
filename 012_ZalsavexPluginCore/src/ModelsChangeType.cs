/*
 * Kinds of model change: Added, Removed, or ComponentsChanged.
 */
namespace Zalsavex.Plugin.Core;

public enum ModelsChangeType
{
    Added,
    Removed,
    ComponentsChanged
}
