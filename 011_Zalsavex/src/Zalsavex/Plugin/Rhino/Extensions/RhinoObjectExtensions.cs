/*
 * Extension helpers for Rhino objects: they recognise comment and picture-frame objects, compute
 * change-detection hashes, convert transforms and derive a display appearance (name, colour,
 * opacity). GetSnapshotHash handles textures, block definitions, block instances and plain
 * objects. For a plain object it chains CRC32 over the geometry CRC, layer, visibility and the CRC
 * of GetBaseAppearance's result, so a colour or material change also changes the hash.
 * GetBaseAppearance chooses its source from the object's colour source and falls back to the layer
 * colour or a white default. FixColor swaps opaque black for a light grey.
 */
using System;
using System.Drawing;
using System.IO;
using Almetia.Core.Model.Geometry;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;
using Zalsavex.Plugin.Rhino.Extracting;
using Zalsavex.Plugin.Rhino.Utilities;
using Rhino;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Render;
using Rhino.Runtime;

using static Zalsavex.Plugin.Core.Constants;
using static Rhino.DocObjects.Texture;

#nullable disable

namespace Zalsavex.Plugin.Rhino.Extensions;

public static class RhinoObjectExtensions
{
    /// <summary>
    /// Divides an alpha byte into a 0..1 opacity; alpha 128 gives about 0.502.
    /// </summary>
    private const double ColorComponentMax = 255.0;
    /// <summary>
    /// Subtracted from 1, so gems and glass get opacity 0.7.
    /// </summary>
    private const double GemGlassBaseTransparency = 0.3;

    public static bool IsCommentObject(this RhinoObject rhinoObject)
    {
        // Needs a user dictionary entry whose value matches exactly under ordinal comparison; null
        // and deleted objects are never comments.
        return (rhinoObject is not null)
            && !rhinoObject.IsDeleted
            && rhinoObject.Attributes.UserDictionary.TryGetString("ZalsavexType", out string zalsavexType)
            && "AlmetiaComment".Equals(zalsavexType, StringComparison.Ordinal);
    }
    public static bool CanConvertToImageStaticAsset(this RhinoObject rhinoObject)
    {
        return rhinoObject.IsPictureFrame;
    }

    public static uint GetSnapshotHash(this CommonObject commonObject, ILogger logger = null)
    {
        // Lets callers omit the logger; the recursive call for block members passes none, so their
        // own errors go to the null logger.
        logger ??= NullLogger.Instance;
        if (commonObject is Texture texture)
        {
            using var fileReference = texture.FileReference;
            // An unset file reference hashes to 0 without reading; otherwise the whole file is
            // read and hashed, so the hash follows file content rather than path.
            if (!fileReference.IsSet)
                return 0;
            return RhinoMath.CRC32(0, File.ReadAllBytes(fileReference.FullPath));
        }
        if (commonObject is InstanceDefinition idef)
        {
            // Blocks with no objects hash to 0.
            if (idef is null || idef.ObjectCount <= 0)
                return 0;
            uint hash = 0U;
            foreach (var obj in idef.GetObjects())
            {
                uint obj_hash = obj.GetSnapshotHash();
                // Zero means no hash, so one zero member makes the whole definition 0 instead of a
                // partial value.
                if (obj_hash == 0U)
                {
                    logger.LogError("Object {BlockId} {BlockObjectId} has an empty hash.", idef.Id, obj.Id);
                    return 0U;
                }
                // Chained, so the order of the definition's objects affects the result.
                hash = RhinoMath.CRC32(hash, obj_hash);
            }
            return hash;
        }
        // InstanceObject is also a RhinoObject, so this branch must come before the general one;
        // the instance's appearance is not hashed here.
        if (commonObject is InstanceObject iobj)
        {
            int numberObjects = 0;
            var ixform = iobj.InstanceXform;
            // Chain from seed 0: transform hash code, layer index, visibility bit, then the
            // definition id's hash code.
            return RhinoMath.CRC32(RhinoMath.CRC32(RhinoMath.CRC32(RhinoMath.CRC32((uint)numberObjects, ixform.GetHashCode()), iobj.Attributes.LayerIndex), iobj.Visible ? 1 : 0), iobj.InstanceDefinition.Id.GetHashCode());
        }
        if (commonObject is RhinoObject obj_)
        {
            return RhinoMath.CRC32(
                RhinoMath.CRC32(
                    RhinoMath.CRC32(
                        RhinoMath.CRC32(0U, obj_.Geometry.DataCRC(uint.MinValue)),
                        obj_.Attributes.LayerIndex),
                    obj_.Visible ? 1 : 0),
                obj_.GetBaseAppearance().GetCRC32Code());
        }
        // Any other type yields 0, the value treated as empty above.
        return 0U;
    }

    public static DomainTransform ToCore(this Transform? transform)
    {
        // Null and identity transforms both return the shared identity value.
        if (transform == null || (transform.HasValue && transform.Value.IsIdentity))
            return TransformIdentity;

        return new DomainTransform()
        {
            TransformMatrix = ConversionExtensions.TransformToListsAndTranspose(transform.Value)
        };
    }

    public static ExtractedAppearance GetBaseAppearance(this RhinoObject rhinoObject)
    {
        string defaultMaterialName = "default";
        // Returned when the colour source is none of the handled cases or when reading attributes
        // or materials throws.
        var returnAppearance = new ExtractedAppearance(defaultMaterialName, Color.White, 1.0);

        var rhinoDoc = rhinoObject.Document;
        var attributes = rhinoObject.Attributes;
        try
        {
            switch (attributes.ColorSource)
            {
                case ObjectColorSource.ColorFromLayer:
                // Parent colour is treated the same as layer colour here.
                case ObjectColorSource.ColorFromParent:
                    return AppearanceFromLayer(attributes, rhinoDoc);
                case ObjectColorSource.ColorFromObject:
                    // The opacity comes from the object colour's alpha byte; opaque black is shown
                    // as grey.
                    return new("object color", FixColor(attributes.ObjectColor), attributes.ObjectColor.A / ColorComponentMax);
                case ObjectColorSource.ColorFromMaterial:
                    // Tries the render material first, then wraps the plain material in a basic
                    // render material; if neither exists the layer colour is used.
                    var renderMaterial = rhinoObject.RenderMaterial;
                    if (renderMaterial is null)
                    {
                        var material = rhinoObject.GetMaterial(true);
                        if (material is not null)
                            renderMaterial = RenderMaterial.CreateBasicMaterial(material, rhinoDoc);
                    }
                    if (renderMaterial is null)
                        return AppearanceFromLayer(attributes, rhinoDoc);
                    return AppearanceFromRenderMaterial(renderMaterial, defaultMaterialName);
            }
        }
        catch (Exception)
        {
            // Accessing material rendering attributes may fail; fall back to the default appearance.
        }
        return returnAppearance;
    }

    private static ExtractedAppearance AppearanceFromLayer(ObjectAttributes attributes, RhinoDoc document)
    {
        // A missing layer throws, and the catch in GetBaseAppearance turns that into the white
        // default.
        var layer = document.Layers.FindIndex(attributes.LayerIndex) ?? throw new NullReferenceException("Layer not set.");
        // A layer named Walls with opaque black gives "Walls layer color", grey 191 and opacity
        // 1.0.
        return new(layer.Name + " layer color", FixColor(layer.Color), layer.Color.A / ColorComponentMax);
    }

    private static ExtractedAppearance AppearanceFromRenderMaterial(RenderMaterial renderMaterial, string defaultMaterialName)
    {
        var material = RhinoCompatibilityLayer.ToMaterial(renderMaterial);
        // Gems and glass whose simple material is fully opaque are meant to be transparent, so they
        // get the transparent colour at fixed opacity 0.7.
        if ((renderMaterial.SmellsLikeGem || renderMaterial.SmellsLikeGlass) && material.Transparency.IsEqualTo(0.0, 1e-10))
            return new(material.Name ?? defaultMaterialName,
                material.TransparentColor,
                1.0 - GemGlassBaseTransparency);
        else
            return new(material.Name ?? defaultMaterialName,
                material.DiffuseColor,
                1.0 - material.Transparency);
    }

    /// <summary>
    /// Grey used in place of black; the original alpha is kept.
    /// </summary>
    static readonly Color BlackReplacementColor = Color.FromArgb(191, 191, 191);

    private static Color FixColor(Color color)
    {
        if (!IsBlack(color))
            return color;
        return Color.FromArgb(color.A, BlackReplacementColor);
    }

    private static bool IsBlack(Color color)
    {
        // All four channels must match, so only fully opaque pure black is replaced, and black
        // with alpha below 255 stays as it is.
        return
            color.A == Color.Black.A &&
            color.R == Color.Black.R &&
            color.G == Color.Black.G &&
            color.B == Color.Black.B;
    }
}
