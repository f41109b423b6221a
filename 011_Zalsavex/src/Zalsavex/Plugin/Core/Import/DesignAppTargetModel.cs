/*
 * Chooses either a new model or the active model as target.
 */
namespace Zalsavex.Plugin.Core.Import;

public enum DesignAppTargetModel
{
    New,
    Active,
}
