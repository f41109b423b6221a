/*
 * Runs extraction over a set of parameters, routing each to the extractor the registry picks.
 * Failures are logged and dropped. Null results, such as assets and skipped or repeated objects,
 * are filtered out, and non-rigid instance results are flattened into their parts. The context
 * should come from BuildContext and be shared across calls so repeats are skipped.
 */
namespace Zalsavex.Plugin.Rhino.Extracting;

internal class RhinoDocExtractor(ExtractorsRegistry extractorsRegistry, ILogger<RhinoDocExtractor> logger)
{
  public ExtractorContext BuildContext(bool isZalsavex2 = false) =>
    new(extractorsRegistry, isZalsavex2);

  /// <summary>
  /// Lazy: nothing is extracted until enumeration. Enumerating again reuses the context, whose
  /// ExtractedIds then make most extractors return null.
  /// </summary>
  public IEnumerable<IExtractedObject> ExtractAll(IEnumerable<ExtractorParameters> parameters, ExtractorContext context) =>
    parameters
      .Select(p => TryExtract(p, context, out var eo) ? eo : null)
      .Cast<IExtractedObject>()
      .Where(e => e != null)
      .SelectMany(UnwrapNonRigidInstanceObjects);

  private static IEnumerable<IExtractedObject> UnwrapNonRigidInstanceObjects(IExtractedObject extracted)
  {
    if (extracted is not ExtractedNonRigidInstanceObjects extractedNonRigidObjects)
      return [extracted];

    return extractedNonRigidObjects.Objects.Cast<IExtractedObject>();
  }

  private bool TryExtract(ExtractorParameters parameters, ExtractorContext context, out IExtractedObject? extractedObject)
  {
    extractedObject = null;

    try
    {
      extractedObject = Extract(parameters, context);
    }
    catch (Exception ex)
    {
      logger.LogError(ex, "Failed to extract data from document.");
      return false;
    }

    return true;
  }

  private IExtractedObject? Extract(ExtractorParameters parameters, ExtractorContext context)
  {
    var extractor = GetExtractor(parameters);

    return extractor?.Extract(parameters, context);
  }

  private IExtractor? GetExtractor(ExtractorParameters parameters)
  {
    return extractorsRegistry.Get(parameters);
  }
}
