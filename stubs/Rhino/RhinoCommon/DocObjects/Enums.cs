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
        InstanceReference = 0x1000,
        Grip = 0x4000,
        Extrusion = 0x40000000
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
        Locked = 2
    }
}

namespace Rhino.DocObjects.Tables
{
    public enum InstanceDefinitionTableEventType { Added = 0, Undeleted = 2, Modified = 3 }

    public enum LayerTableEventType { Added = 0, Modified = 3 }

    public enum MaterialTableEventType { Added = 0, Modified = 3 }
}
