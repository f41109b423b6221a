/*
 * Extracts a block instance, first making sure its definition is stored as an asset through
 * BlockExtractor. When IsZalsavex2 is set and the instance transform is not rigid within the
 * document's absolute tolerance, the instance geometry is expanded into separate objects instead.
 * Otherwise it returns an ExtractedBlockInstance that points at the definition asset and reuses
 * its bounding box.
 */
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Rhino.Extensions;

namespace Zalsavex.Plugin.Rhino.Extracting.Extractors;

internal class BlockInstanceExtractor(ILogger<BlockInstanceExtractor> logger) : IExtractor
{
  public bool CanExtract(CommonObject commonObject) =>
    commonObject.GetType() == typeof(InstanceObject);

  public IExtractedObject? Extract(ExtractorParameters parameters, ExtractorContext context)
  {
    var commonObject = parameters.CommonObject;

    if (commonObject is not InstanceObject instanceObject)
    {
      logger.LogError($"Passed unexpected object to extractor with type {{CommonObjectType}}.", commonObject.GetType().FullName);
      return null;
    }

    if (!context.ExtractedIds.Add(instanceObject.Id))
      return null;

    var definition = instanceObject.InstanceDefinition;

    var definitionExtractor = context.ExtractorsRegistry.Get<BlockExtractor>()
      ?? throw new ConversionException("Failed to get extractor for block definition.");
    // Must run before the Assets lookup below. On a repeat definition it returns at once, and the
    // asset stored earlier is used.
    definitionExtractor.Extract(
      new ExtractorParameters(definition),
      context);

    if (context.IsZalsavex2)
    {
      var isRigid = instanceObject.InstanceXform.IsRigid(instanceObject.Document.ModelAbsoluteTolerance) == TransformRigidType.Rigid;
      if (!isRigid)
      {
        var extractedNonRigidObjects = NonRigidInstanceGeometryExtractor.TryExtractObjects(
          instanceObject,
          parameters.ParentId);

        if (extractedNonRigidObjects == null)
          logger.LogWarning(
            "Non-rigid block instance produced no extracted objects. InstanceId={InstanceId}.",
            instanceObject.Id);

        // May be null, in which case the instance produces nothing.
        return extractedNonRigidObjects;
      }
    }

    // The name falls back to the definition's asset name when the instance is unnamed.
    var blockName = !string.IsNullOrEmpty(instanceObject.Name)
      ? instanceObject.Name
      : definition.GetAlmetiaAssetName();
    var hash = instanceObject.GetSnapshotHash();

    var extractedDefinition = context.Assets[definition.Id];

    var extractedInstance = new ExtractedBlockInstance(
      instanceObject.Id,
      hash,
      extractedDefinition.Id,
      blockName,
      instanceObject.InstanceXform,
      extractedDefinition.BoundingBox,
      parameters.ParentId);

    return extractedInstance;
  }
}
