/*
 * Decides whether an element is affected by a set of changed categories. It checks the element's
 * own category chain first, then walks its cached geometry depth-first with an explicit stack. For
 * each geometry object it tests the graphics-style category, and for each instance it also tests
 * the symbol's category before descending into the symbol geometry and solid faces. A category
 * counts as changed when it or any parent is a key in the diff, so a subcategory is caught through
 * its parent.
 */
using System.Collections.Generic;
using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Revit.Models;

namespace Zalsavex.Plugin.Revit.Helpers
{
    internal static class VisibilityHelper
    {
        public static bool CategoryChanged(Element element, CategoriesStateDiff changedCategories, GeometryElementCache cache, Document document)
        {
            if (CategoryChanged(element.Category, changedCategories))
            {
                return true;
            }

            // When the cache gives no geometry, the element's category chain alone decides the
            // result.
            var geometry = cache.GeometryElement(element);
            if (geometry != null && CheckGeometryCategories(geometry, changedCategories, document))
            {
                return true;
            }

            return false;
        }

        private static bool CheckGeometryCategories(GeometryElement geometry, CategoriesStateDiff changedCategories, Document document)
        {
            // The GeometryElement is itself a geometry object, so its own graphics style is tested
            // before its children are pushed.
            if (ContainsChangedCategory(geometry, changedCategories, document))
            {
                return true;
            }

            var elements = new Stack<GeometryObject>();
            // A stack replaces recursion, and nested instance geometry is pushed onto the same
            // stack as it is found.
            geometry.ForEach(elements.Push);

            while (elements.Count > 0)
            {
                var element = elements.Pop();
                if (element == null)
                {
                    continue;
                }

                if (ContainsChangedCategory(element, changedCategories, document))
                {
                    return true;
                }

                if (element is GeometryInstance geometryInstance)
                {
                    // GetElement may return null, which yields a null category, and the chain walk
                    // then reports no change.
                    if (CategoryChanged(document.GetElement(geometryInstance.GetSymbolGeometryId().SymbolId)?.Category, changedCategories))
                    {
                        return true;
                    }

                    var geometryElement = geometryInstance.GetSymbolGeometry();
                    if (geometryElement == null)
                    {
                        continue;
                    }

                    geometryElement.ForEach(elements.Push);
                }
                else if (element is Solid solid)
                {
                    // Faces are pushed so that their graphics styles are tested on later pops.
                    // Faces themselves are not expanded further.
                    foreach (Face face in solid.Faces)
                    {
                        if (face != null)
                        {
                            elements.Push(face);
                        }
                    }
                }
            }

            return false;
        }

        private static bool ContainsChangedCategory(GeometryObject geometryObject, CategoriesStateDiff categories,
            Document document)
        {
            // Skipping InvalidElementId avoids a pointless lookup. An id that does not resolve to
            // a GraphicsStyle counts as unchanged.
            if (geometryObject.GraphicsStyleId != ElementId.InvalidElementId &&
                document.GetElement(geometryObject.GraphicsStyleId) is GraphicsStyle style)
            {
                return CategoryChanged(style.GraphicsStyleCategory, categories);
            }

            return false;
        }

        private static bool CategoryChanged(Category cat, CategoriesStateDiff categories)
        {
            // The walk climbs through Parent until it reaches null or an invalid id. For example,
            // if a subcategory is not in the diff but its parent is, the method returns true.
            for (; cat != null && cat.Id != ElementId.InvalidElementId; cat = cat.Parent)
            {
                var catId = cat.Id;
                if (categories.ContainsKey(catId))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
