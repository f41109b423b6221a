#nullable enable
using System;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Revit.Conversions.Exporters;

namespace Zalsavex.Plugin.Revit.Extracting.Helpers;

/// <summary>
/// Provides section box utilities for Revit elements.
/// </summary>
public static class SectionBoxHelper
{
    /// <summary>
    /// Determines whether an element's bounding box is fully inside a section box.
    /// This excludes elements that are partially cut by the section box.
    /// </summary>
    /// <param name="element">The element to check.</param>
    /// <param name="sectionBoxOutline">The section box outline.</param>
    /// <param name="includeNestedLinks">
    /// Whether loaded child placements inside link documents should contribute to link instance boundaries.
    /// </param>
    /// <returns>True if the element is fully contained; otherwise, false (partially cut or outside).</returns>
    public static bool IsFullyInsideSectionBox(Element element,
                                               Outline sectionBoxOutline,
                                               bool includeNestedLinks = false)
    {
        // Elements with no obtainable outline are reported as not inside, so callers treat them
        // like outside elements.
        if (!TryGetElementOutline(element, out var elementOutline, includeNestedLinks))
        {
            return false;
        }

        // Check if the entire element bounding box is within the section box
        return IsOutlineFullyInside(elementOutline, sectionBoxOutline);
    }

    /// <summary>
    /// Determines whether an element's bounding box is cut by a section box.
    /// An element is cut if it intersects the section box but is not fully contained within it.
    /// </summary>
    /// <param name="element">The element to check.</param>
    /// <param name="sectionBoxOutline">The section box outline.</param>
    /// <returns>True if the element is cut by the section box; otherwise, false (outside or fully inside).</returns>
    public static bool IsCutBySectionBox(Element element,
                                         Outline sectionBoxOutline)
    {
        // Nested link copies are never included here, so a link instance's cut test uses only its
        // own outline even when the inside test was asked to include nested links.
        if (!TryGetElementOutline(element, out var elementOutline))
        {
            return false;
        }

        // Check if the element intersects the section box but is not fully contained
        return sectionBoxOutline.Intersects(elementOutline, 0) &&
               !IsOutlineFullyInside(elementOutline, sectionBoxOutline);
    }

    /// <summary>
    /// Checks if an inner outline is fully contained within an outer outline.
    /// </summary>
    /// <param name="inner">The outline to check for containment.</param>
    /// <param name="outer">The outer outline.</param>
    /// <returns>True if inner is fully inside outer; otherwise, false.</returns>
    public static bool IsOutlineFullyInside(Outline inner, Outline outer)
    {
        // Containment is checked only at the two extreme corners with zero tolerance, which is
        // sufficient for axis-aligned outlines; an element touching the box face counts as inside.
        return outer.Contains(inner.MinimumPoint, 0) &&
               outer.Contains(inner.MaximumPoint, 0);
    }

    public static bool TryGetElementOutline(Element? element,
                                            out Outline? outline,
                                            bool includeNestedLinks = false)
    {
        outline = null;

        if (element is null)
        {
            return false;
        }

        // Link instances never fall back to the import or plain bounding-box path below; their
        // outline comes only from the link-specific helpers.
        if (element is RevitLinkInstance linkInstance)
        {
            return includeNestedLinks
                ? TryGetLinkInstanceOutline(linkInstance, out outline)
                : TryGetSingleLinkInstanceOutline(linkInstance, out outline);
        }

        // Import instances use their type's box placed by the instance transform, and fall back to
        // the element's own bounding box when that fails.
        if (element is ImportInstance importInstance &&
            TryGetTypeBasedInstanceOutline(importInstance, out outline))
        {
            return true;
        }

        if (TryGetBoundingBoxOutline(element, out outline))
        {
            return true;
        }

        return false;
    }

    static bool TryGetLinkInstanceOutline(RevitLinkInstance linkInstance, out Outline? outline)
    {
        // The top-level outline may be missing; the first nested outline then seeds the combined
        // result.
        var combinedOutline = TryGetSingleLinkInstanceOutline(linkInstance, out var singleOutline)
            ? singleOutline
            : null;

        // The top-level instance bounding box does not contain geometry that Revit places below
        // deeper-level link documents. Include every loaded nested host copy in the boundary.
        foreach (var nestedPlacement in NestedLinkHostCopies.GetAll(linkInstance))
        {
            if (!TryGetSingleLinkInstanceOutline(nestedPlacement, out var nestedOutline))
            {
                continue;
            }

            if (combinedOutline is null)
            {
                combinedOutline = nestedOutline;
                continue;
            }

            // Growing by the nested outline's two corners is enough because both outlines are
            // axis-aligned boxes.
            combinedOutline.AddPoint(nestedOutline!.MinimumPoint);
            combinedOutline.AddPoint(nestedOutline.MaximumPoint);
        }

        outline = combinedOutline;
        return outline is not null;
    }

    static bool TryGetSingleLinkInstanceOutline(RevitLinkInstance linkInstance, out Outline? outline)
    {
        // A linked document's own-category bounding boxes exclude loaded nested copies. Revit's
        // rendering bounds include those copies and are used only as a fallback.
        return TryGetTypeBasedInstanceOutline(linkInstance, out outline)
               || TryGetBoundingBoxOutline(linkInstance, out outline);
    }

    static bool TryGetBoundingBoxOutline(Element element, out Outline? outline)
    {
        outline = null;
        var boundingBox = element.get_BoundingBox(view: null);
        if (boundingBox is null)
        {
            return false;
        }

        // Element bounding boxes from get_BoundingBox are already in model coordinates, so only
        // the box's own transform applies, with the identity as instance transform.
        outline = CreateOutline(boundingBox, Transform.Identity);
        return true;
    }

    static bool TryGetTypeBasedInstanceOutline(Instance instance, out Outline? outline)
    {
        outline = null;
        var typeId = instance.GetTypeId();
        if (typeId == ElementId.InvalidElementId)
        {
            return false;
        }

        var elementType = instance.Document.GetElement(typeId);
        if (elementType is null)
        {
            return false;
        }

        var boundingBox = elementType.get_BoundingBox(view: null);
        if (boundingBox is null)
        {
            return false;
        }

        // Type boxes are in the instance's local space; the total transform moves them to model
        // coordinates.
        outline = CreateOutline(boundingBox, instance.GetTotalTransform());
        return true;
    }

    static Outline CreateOutline(BoundingBoxXYZ boundingBox, Transform instanceTransform)
    {
        // Seeds start at opposite extremes so the first corner always replaces both; an empty
        // corner enumeration would yield an inverted outline.
        var minimumCorner = new XYZ(double.MaxValue, double.MaxValue, double.MaxValue);
        var maximumCorner = new XYZ(double.MinValue, double.MinValue, double.MinValue);

        foreach (var corner in RevitCroppedGeometryExporter.EnumerateBoundingBoxWorldCorners(boundingBox))
        {
            var transformedCorner = instanceTransform.OfPoint(corner);

            minimumCorner = new XYZ(Math.Min(minimumCorner.X, transformedCorner.X),
                Math.Min(minimumCorner.Y, transformedCorner.Y),
                Math.Min(minimumCorner.Z, transformedCorner.Z));
            maximumCorner = new XYZ(Math.Max(maximumCorner.X, transformedCorner.X),
                Math.Max(maximumCorner.Y, transformedCorner.Y),
                Math.Max(maximumCorner.Z, transformedCorner.Z));
        }

        return new Outline(minimumCorner, maximumCorner);
    }
}
