/*
 * Extracts visible picture-frame objects. The bitmap texture is read from the object's material
 * and extracted once as a shared picture asset through PictureExtractor. The frame then becomes an
 * ExtractedPictureInstance that keeps a copy of its geometry and refers to the texture by id.
 */
using Zalsavex.Plugin.Core.Exceptions;
using Zalsavex.Plugin.Rhino.Extensions;

namespace Zalsavex.Plugin.Rhino.Extracting.Extractors;

internal class PictureInstanceExtractor(ILogger<PictureInstanceExtractor> logger) : IExtractor
{
  public bool CanExtract(CommonObject commonObject) =>
    commonObject is RhinoObject ro &&
    ro.CanConvertToImageStaticAsset();

  public IExtractedObject? Extract(ExtractorParameters parameters, ExtractorContext context)
  {
    var commonObject = parameters.CommonObject;

    if (commonObject is not RhinoObject rhinoObject)
    {
      logger.LogError($"Passed unexpected object to extractor with type {{CommonObjectType}}.", commonObject.GetType().FullName);
      return null;
    }

    if (!rhinoObject.Visible)
      return null;

    if (!context.ExtractedIds.Add(rhinoObject.Id))
      return null;

    var texture = GetPictureFrameBitmapTexture(rhinoObject);
    if (texture == null)
    {
      logger.LogError($"Cannot extract {nameof(Texture)} from {{RhinoObjectId}}.", rhinoObject.Id);
      return null;
    }

    var pictureExtractor = context.ExtractorsRegistry.Get<PictureExtractor>()
      ?? throw new ConversionException("Failed to get extractor for picture frame texture.");
    pictureExtractor.Extract(
      new ExtractorParameters(texture),
      context);

    // The cast relies on PictureExtractor having stored the asset, either in the call above or in
    // an earlier call for the same texture.
    var extractedTexture = (ExtractedPicture)context.Assets[texture.Id];

    var name = !string.IsNullOrWhiteSpace(rhinoObject.Name) ? rhinoObject.Name : Path.GetFileNameWithoutExtension(extractedTexture.Path);
    // The instance hash combines the frame and texture hashes, so changing the image changes it. A
    // zero on either side leaves the frame hash as it is.
    var compoundHash = rhinoObject.GetSnapshotHash();
    if (compoundHash != 0 && extractedTexture.Hash != 0)
      compoundHash = RhinoMath.CRC32(compoundHash, extractedTexture.Hash);

    var rhinoObjectBoundingBox = rhinoObject.Geometry.GetBoundingBox(false);

    var o = new ExtractedPictureInstance(
      rhinoObject.Id,
      compoundHash,
      rhinoObject.Geometry.Duplicate(),
      texture.Id,
      name,
      extractedTexture.Path,
      rhinoObjectBoundingBox,
      parameters.ParentId);

    return o;
  }

  /// <summary>
  /// Only single-face Breps are accepted, and the texture comes from the object's material. Each
  /// failure is logged before returning null.
  /// </summary>
  private Texture? GetPictureFrameBitmapTexture(RhinoObject rhinoObject)
  {
    if (rhinoObject.Geometry is not Brep { Faces.Count: 1 })
    {
      logger.LogError("Unknown picture frame format.");
      return null;
    }

    var material = rhinoObject.GetMaterial(true);

    if (material == null)
    {
      logger.LogError("No graphics data in picture frame.");
      return null;
    }

    var texture = material.GetBitmapTexture();
    if (texture == null)
    {
      logger.LogError("Picture frame contains incompatible graphics data.");
    }

    return texture;
  }
}
