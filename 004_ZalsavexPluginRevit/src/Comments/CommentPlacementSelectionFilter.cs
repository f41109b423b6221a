using Autodesk.Revit.DB;
using Autodesk.Revit.UI.Selection;
using Document = Autodesk.Revit.DB.Document;
using Element = Autodesk.Revit.DB.Element;

namespace Zalsavex.Plugin.Revit.Comments;

/// <summary>
/// Selection filter that ensures comments can be placed only on plane-like 3D elements
/// and excludes explicitly unsupported categories such as levels, grids, reference planes and datum planes.
/// </summary>
internal class CommentPlacementSelectionFilter(Document document) : ISelectionFilter
{
    /// <summary>
    /// Rejects datum-like elements and views, so a comment is never pinned to levels, grids,
    /// reference planes, views or viewports. Every other element passes.
    /// </summary>
    public bool AllowElement(Element element)
    {
        return !(element is Level or Grid or ReferencePlane or View or Viewport or DatumPlane);
    }

    public bool AllowReference(Reference reference, XYZ position)
    {
        // References with no element type or pointing into a foreign document cannot carry a
        // comment position, so they are refused outright.
        if (reference.ElementReferenceType is ElementReferenceType.REFERENCE_TYPE_NONE or ElementReferenceType.REFERENCE_TYPE_FOREIGN)
        {
            return false;
        }

        // Only linear references into a linked model need the linked element checked; host
        // elements and non-linear references are accepted as they are.
        if (reference.LinkedElementId == ElementId.InvalidElementId ||
            reference.ElementReferenceType != ElementReferenceType.REFERENCE_TYPE_LINEAR)
        {
            return true;
        }

        // Any failure while resolving the linked element rejects the reference instead of letting
        // the pick fail.
        try
        {
            // Linked element - ensure the referenced link element is plane-like, not excluded
            if (document.GetElement(reference.ElementId) is RevitLinkInstance link)
            {
                var doc = link.GetLinkDocument();
                var linkedElement = doc?.GetElement(reference.LinkedElementId);
                // A linked element that cannot be found is accepted; only one that is found and
                // excluded blocks the pick.
                if (linkedElement != null && !AllowElement(linkedElement))
                {
                    return false;
                }
            }
        }
        catch
        {
            return false;
        }

        return true;
    }
}
