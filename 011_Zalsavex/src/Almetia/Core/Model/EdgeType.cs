/*
 * Lists graph edge kinds with explicit int values 1 to 12. Since 0 has no member, a default
 * EdgeType names no kind.
 */
namespace Almetia.Core.Model
{
    public enum EdgeType : int
    {
        Contains = 1,
        Instantiates = 2,
        Targets = 3,
        Deleted = 4,
        HomeView = 5,
        CameraTargets = 6,
        GeneratedFrom = 7,
        ViewReference = 8,
        ViewerReference = 9,
        VisibilityReference = 10,
        DisplayReference = 11,
        ViewContentReference = 12
    }
}
