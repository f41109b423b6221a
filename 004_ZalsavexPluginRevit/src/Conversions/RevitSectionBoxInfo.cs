/*
 * Keeps a section box's placement as an origin and three basis vectors, plus its Min and Max
 * corners. Each value passes through ThrowIfNull when it is stored.
 */
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;

namespace Zalsavex.Plugin.Revit.Conversions;

public sealed class RevitSectionBoxInfo
{
    public XYZ Origin { get; }

    public XYZ BasisX { get; }

    public XYZ BasisY { get; }

    public XYZ BasisZ { get; }

    public XYZ Min { get; }

    public XYZ Max { get; }

    public RevitSectionBoxInfo(XYZ origin, XYZ basisX, XYZ basisY, XYZ basisZ, XYZ min, XYZ max)
    {
        Origin = origin.ThrowIfNull();
        BasisX = basisX.ThrowIfNull();
        BasisY = basisY.ThrowIfNull();
        BasisZ = basisZ.ThrowIfNull();
        Min = min.ThrowIfNull();
        Max = max.ThrowIfNull();
    }

    /// <summary>
    /// Copies the box's Transform origin and bases together with its Min and Max. The corners are
    /// stored unchanged, not mapped through the transform, so they stay in the box's own coordinate
    /// space.
    /// </summary>
    public static RevitSectionBoxInfo FromBoundingBox(BoundingBoxXYZ sectionBox)
    {
        sectionBox.ThrowIfNull();

        var transform = sectionBox.Transform;
        return new RevitSectionBoxInfo(
            transform.Origin,
            transform.BasisX,
            transform.BasisY,
            transform.BasisZ,
            sectionBox.Min,
            sectionBox.Max);
    }
}
