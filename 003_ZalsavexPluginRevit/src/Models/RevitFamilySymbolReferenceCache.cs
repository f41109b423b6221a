/*
 * Stores reference planes by family symbol id. Looking up an unknown id returns an empty list
 * rather than failing, and Add replaces any earlier list for the same id, so the last write wins.
 */
using Autodesk.Revit.DB;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Revit.Models;

public sealed class RevitFamilySymbolReferenceCache
{
    private readonly Dictionary<ElementId, IReadOnlyList<RevitFamilySymbolReferencePlane>> planesBySymbolId = new();

    public IReadOnlyList<RevitFamilySymbolReferencePlane> GetPlanes(ElementId symbolId)
    {
        return planesBySymbolId.TryGetValue(symbolId, out IReadOnlyList<RevitFamilySymbolReferencePlane>? planes)
            ? planes
            : Array.Empty<RevitFamilySymbolReferencePlane>();
    }

    internal void Add(ElementId symbolId, IReadOnlyList<RevitFamilySymbolReferencePlane> planes)
    {
        planesBySymbolId[symbolId] = planes;
    }
}

public sealed class RevitFamilySymbolReferencePlane
{
    /// <summary>
    /// Id is an unsigned value kept as given. Origin and Normal hold the XYZ instances passed in.
    /// </summary>
    public RevitFamilySymbolReferencePlane(uint id, string name, XYZ origin, XYZ normal)
    {
        Id = id;
        Name = name;
        Origin = origin;
        Normal = normal;
    }

    public uint Id { get; }

    public string Name { get; }

    public XYZ Origin { get; }

    public XYZ Normal { get; }
}
