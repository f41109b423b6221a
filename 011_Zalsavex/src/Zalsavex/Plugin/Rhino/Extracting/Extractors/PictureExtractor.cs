/*
 * Turns a texture into an ExtractedPicture asset, stored in the context by texture id, and returns
 * null, so the picture is referenced by instances rather than placed in the scene. The image file
 * is loaded only to read its pixel size.
 */
using System.Drawing;
using Zalsavex.Plugin.Rhino.Extensions;

namespace Zalsavex.Plugin.Rhino.Extracting.Extractors;

internal class PictureExtractor(ILogger<PictureExtractor> logger) : IExtractor
{
  public bool CanExtract(CommonObject commonObject) =>
    commonObject.GetType() == typeof(Texture);

  public IExtractedObject? Extract(ExtractorParameters parameters, ExtractorContext context)
  {
    var commonObject = parameters.CommonObject;

    if (commonObject is not Texture texture)
    {
      logger.LogError($"Passed unexpected object to extractor with type {{CommonObjectType}}.", commonObject.GetType().FullName);
      return null;
    }

    if (!context.ExtractedIds.Add(texture.Id))
      return null;

    // make default height 1/10th of a metre
    var height = 0.1;

    if (commonObject is RhinoObject rhinoObject)
    {
      var rhinoDoc = rhinoObject.Document;
      height *= RhinoMath.UnitScale(UnitSystem.Meters, rhinoDoc.ModelUnitSystem);
    }

    using var fileReference = texture.FileReference;
    using var bitmap = new Bitmap(fileReference.FullPath);
    var imageSize = bitmap.Size;
    var halfWidth = imageSize.Width / 2;
    var halfHeight = imageSize.Height / 2;

    // The box is centred on the origin in pixel units. For example, a 640 by 480 image gives x
    // from -320 to 320, y from -240 to 240 and z from 0 to height.
    var bbox = new BoundingBox(-halfWidth, -halfHeight, 0, halfWidth, halfHeight, height);

    var picture = new ExtractedPicture(
      texture.Id,
      texture.GetSnapshotHash(),
      Path.GetFileName(fileReference.FullPath),
      fileReference.FullPath,
      texture,
      bbox);

    context.Assets[picture.Id] = picture;

    return null;
  }
}
