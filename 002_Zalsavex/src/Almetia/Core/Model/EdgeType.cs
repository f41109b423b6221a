/*
 * Edge kinds numbered from 1, so the default value 0 matches no member.
 */
namespace Almetia.Core.Model
{ 
    public enum EdgeType
    {
        Contains = 1, Instantiates = 2, Targets = 3, Deleted = 4
    }
}
