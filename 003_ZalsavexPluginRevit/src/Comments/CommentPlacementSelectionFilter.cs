/*
 * Limits what the user can pick when placing a comment. Levels, grids, reference planes, views,
 * viewports and datum planes are refused. References with no element type or a foreign type are
 * also refused. A linear reference into a linked model is checked once more: the link instance is
 * found in the host document, and the element inside the link is put through the same element
 * test. The stored document is used only for that link lookup.
 */
namespace Zalsavex.Plugin.Revit.Comments
{
    using Autodesk.Revit.DB;
    using Autodesk.Revit.UI.Selection;

    /// <summary>
    /// Selection filter that rejects Level, Grid, ReferencePlane, View, Viewport and DatumPlane elements.
    /// </summary>
    internal class CommentPlacementSelectionFilter : ISelectionFilter
    {
        private readonly Document document;

        public CommentPlacementSelectionFilter(Document document)
        {
            this.document = document;
        }

        public bool AllowElement(Element element)
        {
            return !(element is Level || element is Grid || element is ReferencePlane or View or Viewport or DatumPlane);
        }

        public bool AllowReference(Reference reference, XYZ position)
        {
            // Rejected reference types.
            if (reference.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_NONE
                || reference.ElementReferenceType == ElementReferenceType.REFERENCE_TYPE_FOREIGN)
            {
                return false;
            }

            // Host references, where LinkedElementId is invalid, and non-linear link references
            // pass without opening the link.
            return reference.LinkedElementId == ElementId.InvalidElementId
                   || reference.ElementReferenceType != ElementReferenceType.REFERENCE_TYPE_LINEAR
                   || CanPickLinkElement(reference);

            bool CanPickLinkElement(Reference reference1)
            {
                try
                {
                    // If the picked element is not a link instance, or the link document or linked
                    // element is null, the reference is allowed.
                    if (this.document.GetElement(reference1.ElementId) is RevitLinkInstance linkInstance)
                    {
                        var linkDocument = linkInstance.GetLinkDocument();

                        if (linkDocument?.GetElement(reference1.LinkedElementId) is { } linkElement && !this.AllowElement(linkElement))
                        {
                            return false;
                        }
                    }
                }
                catch
                {
                    // Any exception while resolving the link refuses the reference instead of
                    // breaking the pick.
                    return false;
                }

                return true;
            }
        }
    }
}
