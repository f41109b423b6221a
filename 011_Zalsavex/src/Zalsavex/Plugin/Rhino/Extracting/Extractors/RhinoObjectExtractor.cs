/*
 * Extracts any Rhino object it is handed. Hidden or already extracted objects yield null. Others
 * become an ExtractedObject with a copy of the geometry, the name, the base appearance, the
 * bounding box and the parent id.
 */
using Zalsavex.Plugin.Rhino.Extensions;

namespace Zalsavex.Plugin.Rhino.Extracting.Extractors;

internal class RhinoObjectExtractor(ILogger<RhinoObjectExtractor> logger) : IExtractor
{
  public bool CanExtract(CommonObject commonObject) =>
    commonObject is RhinoObject;

  public IExtractedObject? Extract(ExtractorParameters parameters, ExtractorContext context)
  {
    var commonObject = parameters.CommonObject;

    if (commonObject is not RhinoObject rhinoObject)
    {
      logger.LogError($"Passed unexpected object to extractor with type {{CommonObjectType}}.", commonObject.GetType().FullName);
      return null;
    }

    // Hidden objects are skipped before their id is recorded in ExtractedIds.
    if (!rhinoObject.Visible)
      return null;

    if (!context.ExtractedIds.Add(rhinoObject.Id))
      return null;

    var hash = rhinoObject.GetSnapshotHash();
    var name = rhinoObject.GetAlmetiaName();
    var baseAppearance = rhinoObject.GetBaseAppearance();
    var rhinoObjectBoundingBox = rhinoObject.Geometry.GetBoundingBox(false);

    var shape = new ExtractedObject(
      rhinoObject.Id,
      hash,
      rhinoObject.Geometry.Duplicate(),
      name,
      baseAppearance,
      rhinoObjectBoundingBox,
      parameters.ParentId);

    return shape;
  }
}
