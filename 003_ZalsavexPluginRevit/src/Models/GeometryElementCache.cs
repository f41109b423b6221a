/*
 * Caches Revit element geometry by ElementId, building each entry with one fixed Options instance
 * so that every cached result uses the same settings.
 */
using Autodesk.Revit.DB;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Models;

public class GeometryElementCache
{
    private readonly Autodesk.Revit.DB.Options geometryOptions;
    public Autodesk.Revit.DB.Options Options { get => geometryOptions; }
    private readonly Dictionary<ElementId, GeometryElement> geometryElements = new();

    public GeometryElementCache(Autodesk.Revit.DB.Options options)
    {
        this.geometryOptions = options;
    }

    public GeometryElementCache(Autodesk.Revit.DB.View view)
    {
        // With a null view, default Options are used and the geometry is not requested for any
        // particular view.
        this.geometryOptions = (view is not null)
            ? new Autodesk.Revit.DB.Options { View = view }
            : new Autodesk.Revit.DB.Options();
    }

    public GeometryElement GeometryElement(Autodesk.Revit.DB.Element element)
    {
        // The cache is keyed only by ElementId, so a later change to an element stays unseen until
        // Clear is called. A null result from get_Geometry is cached as well.
        if (!geometryElements.TryGetValue(element.Id, out GeometryElement? geometryElement))
        {
            geometryElement = element.get_Geometry(geometryOptions);
            geometryElements.Add(element.Id, geometryElement);
        }

        return geometryElement;
    }

    public void Clear()
    {
        geometryElements.Clear();
    }
}
