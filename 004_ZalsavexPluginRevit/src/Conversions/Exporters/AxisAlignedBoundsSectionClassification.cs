namespace Zalsavex.Plugin.Revit.Conversions.Exporters;

internal enum AxisAlignedBoundsSectionClassification
{
    /// <summary>
    /// Where an axis-aligned bounds lies relative to the section box: fully outside, fully inside,
    /// or crossing it.
    /// </summary>
    Outside = 0,
    Inside = 1,
    Cut = 2,
}
