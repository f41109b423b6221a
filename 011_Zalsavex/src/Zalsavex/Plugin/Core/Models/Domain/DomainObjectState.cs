/*
 * Object state; None is zero, so the default is neither active nor deleted.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public enum DomainObjectState
{
    None = 0,

    Active = 1,

    Deleted = 2,
}
