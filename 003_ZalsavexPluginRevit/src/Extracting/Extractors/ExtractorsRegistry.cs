/*
 * Picks an extractor for an object by its runtime type. It walks up the base types to the nearest
 * one with registered extractors and returns the first of those, in WithinSameTypeOrder, whose
 * IsMatch accepts the object.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalsavex.Plugin.Revit.Extracting.Extractors;

public sealed class ExtractorsRegistry
{
    private readonly Dictionary<Type, List<IExtractor>> extractors;

    public ExtractorsRegistry(IEnumerable<IExtractor> extractors)
    {
        this.extractors = extractors
            .GroupBy(e => e.HandledType)
            .ToDictionary(g => g.Key,
                g => g.OrderBy(e => e.WithinSameTypeOrder).ToList());
    }

    public IExtractor? Get(object element, ExtractorContext ctx)
    {
        var type = element.GetType();
        while (type != null)
        {
            // The search stops at the first registered type even if none there matches. Base types
            // further up are not tried, and null is returned.
            if (extractors.TryGetValue(type, out var list))
            {
                return list.Count switch
                {
                    0 => null,
                    1 => list[0].IsMatch(element, ctx) ? list[0] : null,
                    _ => list.FirstOrDefault(x => x.IsMatch(element, ctx))
                };
            }

            type = type.BaseType;
        }
        return null;
    }
}
