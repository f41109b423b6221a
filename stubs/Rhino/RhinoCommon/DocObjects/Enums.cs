// Stand-in for RhinoCommon's enums of Rhino.DocObjects and Rhino.DocObjects.Tables that the plug-ins use.
namespace Rhino.DocObjects
{
    [Flags]
    public enum ObjectType : uint
    {
        None = 0,
        Point = 1,
        PointSet = 2,
        Curve = 4,
        Surface = 8,
        Brep = 0x10,
        Mesh = 0x20,
        Light = 0x100,
        Annotation = 0x200,
        InstanceDefinition = 0x800,
        InstanceReference = 0x1000,
        TextDot = 0x2000,
        Grip = 0x4000,
        Hatch = 0x10000,
        Extrusion = 0x40000000,
        AnyObject = 0xFFFFFFFF
    }

    public enum ObjectColorSource
    {
        ColorFromLayer = 0,
        ColorFromObject = 1,
        ColorFromMaterial = 2,
        ColorFromParent = 3
    }

    public enum ObjectMaterialSource
    {
        MaterialFromLayer = 0,
        MaterialFromObject = 1,
        MaterialFromParent = 3
    }

    public enum ObjectMode
    {
        Normal = 0,
        Hidden = 1,
        Locked = 2,
        InstanceDefinitionObject = 3
    }
}

namespace Rhino.DocObjects.Tables
{
    public enum InstanceDefinitionTableEventType { Added = 0, Deleted = 1, Undeleted = 2, Modified = 3, Sorted = 4 }

    public enum LayerTableEventType { Added = 0, Deleted = 1, Undeleted = 2, Modified = 3, Sorted = 4, Current = 5 }

    public enum MaterialTableEventType { Added = 0, Deleted = 1, Undeleted = 2, Modified = 3, Sorted = 4, Current = 5 }
}
