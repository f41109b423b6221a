/*
 * Create, modify and delete as ushort values 1 to 3; zero has no member.
 */
namespace Zalsavex.Plugin.Core.Models.Domain;

public enum DomainChangeType : ushort
{
    Create = 1,

    Modify = 2,

    Delete = 3,
}
