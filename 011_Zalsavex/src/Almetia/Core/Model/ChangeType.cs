/*
 * Codes a change as create, modify or delete as ushort 1 to 3; 0 has no name.
 */
namespace Almetia.Core.Model
{
    public enum ChangeType : ushort
    {
        Create = 0x0001,
        Modify = 0x0002,
        Delete = 0x0003
    }
}
