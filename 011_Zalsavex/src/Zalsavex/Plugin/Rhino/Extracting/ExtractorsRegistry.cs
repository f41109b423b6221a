/*
 * Resolves five extractors from the service provider and indexes them by concrete type. Get<T>
 * needs an exact type match and returns default otherwise. Get(parameters) returns the first
 * extractor whose CanExtract accepts the object.
 */
using Zalsavex.Plugin.Rhino.Extracting.Extractors;

namespace Zalsavex.Plugin.Rhino.Extracting;

internal class ExtractorsRegistry
{
    private readonly Dictionary<Type, IExtractor> extractors;

    public ExtractorsRegistry(IServiceProvider serviceProvider)
    {
        var extractorsList = new IExtractor[]
        {
            serviceProvider.GetRequiredService<BlockExtractor>(),
            serviceProvider.GetRequiredService<PictureExtractor>(),
            serviceProvider.GetRequiredService<BlockInstanceExtractor>(),
            serviceProvider.GetRequiredService<PictureInstanceExtractor>(),
            serviceProvider.GetRequiredService<RhinoObjectExtractor>(),
        };

        // ToDictionary throws if two extractors share a concrete type.
        extractors = extractorsList.ToDictionary(e => e.GetType(), e => e);
    }

    public T Get<T>()
        where T : IExtractor
    {
        if (extractors.TryGetValue(typeof(T), out var extractor))
        {
            return (T)extractor;
        }

        return default!;
    }

    /// <summary>
    /// Returns null when no extractor accepts the object.
    /// </summary>
    public IExtractor? Get(ExtractorParameters extractorParameters) =>
        extractors.Values.FirstOrDefault(e => e.CanExtract(extractorParameters.CommonObject));
}
