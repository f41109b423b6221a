/*
 * Extracts a block definition into an ExtractedBlock asset that is stored in the context rather
 * than returned, so definitions never appear as scene objects. Each object inside the definition
 * is passed to whichever registered extractor accepts it, with the definition id as parent. The
 * results are gathered into the block's object list. The block's bounding box is the union over
 * all contained objects, including the ones that are filtered out.
 */
using Zalsavex.Plugin.Rhino.Extensions;

namespace Zalsavex.Plugin.Rhino.Extracting.Extractors;

internal class BlockExtractor(ILogger<BlockExtractor> logger) : IExtractor
{
  public bool CanExtract(CommonObject commonObject) =>
    commonObject.GetType() == typeof(InstanceDefinition);

  public IExtractedObject? Extract(ExtractorParameters parameters, ExtractorContext context)
  {
    var commonObject = parameters.CommonObject;

    if (commonObject is not InstanceDefinition definition)
    {
      logger.LogError($"Passed unexpected object to extractor with type {{CommonObjectType}}.", commonObject.GetType().FullName);
      return null;
    }

    // A definition shared by many instances is extracted once; later calls return null and rely on
    // the stored asset.
    if (!context.ExtractedIds.Add(definition.Id))
      return null;

    var extractedDefinition = new ExtractedBlock(
      definition.Id,
      definition.GetSnapshotHash(),
      definition.GetAlmetiaAssetName(),
      // This might be empty if all objects are filtered out
      BoundingBox.Empty);

    var bbox = BoundingBox.Empty;
    foreach (var o in definition.GetObjects())
    {
      if (!bbox.IsValid)
      {
        bbox = o.Geometry.GetBoundingBox(accurate: false);
      }
      else
      {
        bbox.Union(o.Geometry.GetBoundingBox(accurate: false));
      }

      if (context.IsNotExtractable(o))
      {
        continue;
      }

      var childExtractorParameters = new ExtractorParameters(o, definition.Id);
      var unconvertedObject = context.ExtractorsRegistry.Get(childExtractorParameters)?.Extract(childExtractorParameters, context);

      // A non-rigid result sets the block hash to zero, and its objects are flattened into the
      // list.
      if (unconvertedObject is ExtractedNonRigidInstanceObjects extractedNonRigid)
      {
        extractedDefinition = extractedDefinition with
        {
          Hash = 0
        };

        extractedDefinition.Objects.AddRange(extractedNonRigid.Objects);
      }
      else if (unconvertedObject == null)
      {
        // A null result for an id already in ExtractedIds means the object was extracted
        // elsewhere. In that case only a reference with zero hash and an empty parent is added.
        if (context.ExtractedIds.Contains(o.Id))
        {
          unconvertedObject ??= new ExtractedObjectReference(
            o.Id,
            0,
            Guid.Empty);

          extractedDefinition.Objects.Add(unconvertedObject);
        }
        else
        {
          logger.LogError("Unsupported or failed to convert object.");
        }
      }
      else
      {
        extractedDefinition.Objects.Add(unconvertedObject!);
      }
    }

    if (bbox.IsValid)
    {
      extractedDefinition.BoundingBox = bbox;
    }

    // store as Asset to avoid adding Definition objects to scene
    context.Assets[extractedDefinition.Id] = extractedDefinition;

    return null;
  }
}
