using System.Drawing;
using System.IO;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Extracting;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Rhino.Utilities;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Runtime;
using CoreConstants = Zalsavex.Plugin.Core.Constants;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Rhino.Extensions;

public static class RhinoObjectExtensions
{
  private static readonly Color _blackReplacementColor = Color.FromArgb(191, 191, 191);
  private const double ColorComponentMax = 255.0;
  // A value that tries to emulate a common rhino gemstone material that ships with every rhino
  // installation.
  private const double GemGlassBaseTransparency = 0.3;

  public static bool IsCommentObject(this RhinoObject rhinoObject)
  {
    return rhinoObject != null
      && !rhinoObject.IsDeleted
      && rhinoObject.Attributes.UserDictionary.TryGetString("ZalsavexType", out var almetiaType)
      && "AlmetiaComment".Equals(almetiaType, StringComparison.Ordinal);
  }

  public static bool CanConvertToImageStaticAsset(this RhinoObject rhinoObject)
  {
    // An object can be converted to a static asset if it is a rhino PictureFrame
    // object.
    return rhinoObject.IsPictureFrame;
  }

  /// <summary>
  /// Returns 0 when there is nothing to hash. A block with any child hashing to 0 also returns 0,
  /// so 0 means "no usable hash".
  /// </summary>
  public static uint GetSnapshotHash(this CommonObject commonObject, ILogger logger = null)
  {
    logger ??= Microsoft.Extensions.Logging.Abstractions.NullLogger.Instance;
    // Textures used to have a bitmap hash.
    if (commonObject is Texture texture)
    {
      using var fileReference = texture.FileReference;

      if (!fileReference.IsSet)
      {
        return 0;
      }

      // Hashes the texture file's bytes, so editing the image on disk changes the hash. An
      // unreadable file throws.
      return RhinoMath.CRC32(0, File.ReadAllBytes(fileReference.FullPath));
    }

    // We may want to replace this by making the block the component and using an
    // instance object as the reference. This is similar to what what grasshopper
    // does. I don't really know why it doesn't do that though.
    if (commonObject is InstanceDefinition block)
    {
      if (block == null
        || block.ObjectCount <= 0)
      {
        return 0;
      }

      uint hash = 0;
      foreach (var blockObject in block.GetObjects())
      {
        // The logger is not passed on, so nested failures are not logged at that level.
        var blockObjectHash = GetSnapshotHash(blockObject);
        if (blockObjectHash == 0)
        {
          logger.LogError("Object {BlockId} {BlockObjectId} has an empty hash.", block.Id, blockObject.Id);
          return 0;
        }
        // Chaining child hashes in sequence means reordering the definition's objects also changes
        // the result.
        hash = RhinoMath.CRC32(hash, blockObjectHash);
      }

      return hash;
    }

    if (commonObject is InstanceObject instanceObject)
    {
      var transformHash = 0;
      var transform = instanceObject.InstanceXform;
      // Only the transform, layer, visibility and definition id go into this hash. Edits inside
      // the definition do not change an instance's hash.
      var idHash = RhinoMath.CRC32(
        RhinoMath.CRC32(
          RhinoMath.CRC32(
            (uint)transformHash,
            transform.GetHashCode()),
          instanceObject.Attributes.LayerIndex),
        instanceObject.Visible ? 1 : 0);
      return RhinoMath.CRC32(
        idHash,
        instanceObject.InstanceDefinition.Id.GetHashCode());
    }

    if (commonObject is RhinoObject rhinoObject)
    {
      // This is what RhinoObject.GetSnapshotHash() does to compute its hash.
      // Mostly just copying it here so we don't need the document.
      return RhinoMath.CRC32(
        RhinoMath.CRC32(
          RhinoMath.CRC32(
            RhinoMath.CRC32(
              (uint)0,
              rhinoObject.Geometry.DataCRC(0)),
            rhinoObject.Attributes.LayerIndex),
          rhinoObject.Visible ? 1 : 0),
        (uint)GetBaseAppearance(rhinoObject).GetCRC32Code());
    }

    return 0;
  }

  public static DomainTransform ToCore(this Transform? transform)
  {
    if (!transform.HasValue || !transform.HasValue || transform.Value.IsIdentity)
    {
      return CoreConstants.TransformIdentity;
    }

    return new DomainTransform
    {
      TransformMatrix = transform.Value.TransformToListsAndTranspose()
    };
  }

  public static ExtractedAppearance GetBaseAppearance(this RhinoObject rhinoObject)
  {
    var defaultMaterialName = "default";
    var capturedAppearance = new ExtractedAppearance(defaultMaterialName, Color.White, 1.0);
    RhinoDoc document = rhinoObject.Document;
    ObjectAttributes attributes = rhinoObject.Attributes;

    try
    {
      // Any exception while resolving color, including a missing layer, falls through to white,
      // opaque "default".
      switch (attributes.ColorSource)
      {
        case ObjectColorSource.ColorFromLayer:
        // Parent color is treated the same as layer color here.
        case ObjectColorSource.ColorFromParent:
          return AppearanceFromLayer(attributes, document);
        case ObjectColorSource.ColorFromObject:
          return new ExtractedAppearance(
            "object color",
            FixColor(attributes.ObjectColor),
            attributes.ObjectColor.A / ColorComponentMax);
        case ObjectColorSource.ColorFromMaterial:
          var renderMaterial = rhinoObject.RenderMaterial;

          if (renderMaterial == null)
          {
            // No render material could be found for the object. Try to get a basic material rather than
            // falling back on the layer material.
            var material = rhinoObject.GetMaterial(true);
            if (material != null)
            {
              renderMaterial = RenderMaterial.CreateBasicMaterial(material, document);
            }
          }

          if (renderMaterial == null)
          {
            return AppearanceFromLayer(attributes, document);
          }

          return AppearanceFromRenderMaterial(renderMaterial, defaultMaterialName);
      }
    }
    catch (Exception)
    {
    }

    return capturedAppearance;
  }

  private static ExtractedAppearance AppearanceFromLayer(ObjectAttributes attributes, RhinoDoc document)
  {
    // Thrown on purpose so the caller's catch returns the default appearance.
    Layer layer = document.Layers.FindIndex(attributes.LayerIndex) ?? throw new NullReferenceException("Layer not set.");
    return new ExtractedAppearance(
      $"{layer.Name} layer color",
      FixColor(layer.Color),
      layer.Color.A / ColorComponentMax);
  }

  private static ExtractedAppearance AppearanceFromRenderMaterial(RenderMaterial renderMaterial, string defaultMaterialName)
  {
    Material material = renderMaterial.ToMaterial();
    // To my knowledge, currently the only way to detect if the material is one of rhino's built-in transparent
    // materials (the gems and glass) is "smells like gem / glass". This just assumes that if that is the case,
    // then materials with opacity of 1.0 are intended to be transparent.
    if ((renderMaterial.SmellsLikeGem || renderMaterial.SmellsLikeGlass) && material.Transparency.IsEqualTo(0d))
    {
      return new ExtractedAppearance(
        material.Name ?? defaultMaterialName,
        material.TransparentColor,
        1d - GemGlassBaseTransparency);
    }

    return new ExtractedAppearance(
      material.Name ?? defaultMaterialName,
      material.DiffuseColor,
      1d - material.Transparency);
  }

  /// <summary>
  /// Replaces pure black with a neutral grey, keeping the alpha value.
  /// </summary>
  private static Color FixColor(Color color)
  {
    if (IsBlack(color))
    {
      return Color.FromArgb(color.A, _blackReplacementColor);
    }

    return color;
  }

  private static bool IsBlack(Color color)
  {
    // Only opaque pure black matches; black with any alpha below 255 is kept as is.
    return color.A == Color.Black.A
      && color.R == Color.Black.R
      && color.G == Color.Black.G
      && color.B == Color.Black.B;
  }
}
