using System;
using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Zalsavex.Plugin.Revit.Conversions.NativeGeometry;

/// <summary>
/// Element classes that extraction routes through AddElementType rather than AddElement.
/// Keeps the line between element extraction and element type extraction in one place so
/// collectors and callers cannot drift apart.
/// </summary>
internal static class NativeElementTypes
{
    /// <summary>
    /// Types here are extracted as element types instead of elements; must stay in step with
    /// CollectorTypes.
    /// </summary>
    public static bool IsNativeElementType(Element element)
    {
        return IsWallType(element) || IsSlabType(element);
    }

    public static bool IsWallType(Element element)
    {
        return element is WallType;
    }

    public static bool IsSlabType(Element element)
    {
        return element is FloorType or CeilingType or RoofType;
    }

    /// <summary>
    /// Collector classes for the same set that IsNativeElementType accepts; add to both together.
    /// </summary>
    public static IReadOnlyList<Type> CollectorTypes { get; } =
    [
        typeof(WallType),
        typeof(FloorType),
        typeof(CeilingType),
        typeof(RoofType)
    ];
}
