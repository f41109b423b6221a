/*
 * Stateless helpers for the visual-programming layer, none of which call each other. They turn
 * role strings into ProjectRole values and pick the parameter type for a core object. They also
 * build pending asset-instance creations for a board, decode image bytes into bitmaps, and run
 * async calls under a retry policy and timeout. CreateWrapper is where core objects become the
 * parameter types of this namespace.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Almetia.Core.Model.Geometry;
using AlmetiaTransform = Almetia.Core.Model.Math.Transform;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Enums;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Net;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.VisualProgramming.Interfaces;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Wrappers;
using Microsoft.Extensions.Logging;
using System;
using System.Net.Http;
using System.Linq;
using SystemColor = System.Drawing.Color;

namespace Zalsavex.Plugin.VisualProgramming
{
    public static class Utilities
    {
        /// <summary>
        /// Matches case-insensitively against the names Editor, Reviewer and Viewer only, so
        /// "editor" gives Editor while "Admin", an empty string or null give null.
        /// </summary>
        public static ProjectRole? GetProjectRole(this string roleStr)
        {
            ProjectRole? role = null;
            if (string.Equals(roleStr, ProjectRole.Editor.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                role = ProjectRole.Editor;
            }
            else if (string.Equals(roleStr, ProjectRole.Reviewer.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                role = ProjectRole.Reviewer;
            }
            else if (string.Equals(roleStr, ProjectRole.Viewer.ToString(), StringComparison.OrdinalIgnoreCase))
            {
                role = ProjectRole.Viewer;
            }

            return role;
        }

        /// <summary>
        /// Picks the parameter type from the runtime type of the core object; anything unmatched
        /// falls back to a plain ZalsavexObject, which carries no project or object id.
        /// </summary>
        public static ZalsavexObject CreateWrapper(ZalsavexProject project, IAlmetiaObject obj)
        {
            // Arms are tried top to bottom and the first pattern matching the object's runtime
            // type wins, so moving a base type above a derived one would change which wrapper is
            // made. Each arm builds a fresh wrapper around the core object and ties it to the
            // given project.
            return obj switch
            {
                AlmetiaAssetInstance ai => new ZalsavexAssetInstance(new ZalsavexAssetInstanceWrapper(ai), project),
                ThreeDModelDynamicAsset ta => new ZalsavexDynamicAsset(new ZalsavexThreeDAssetWrapper(ta), project),
                StaticAsset sa => new ZalsavexStaticAsset(new ZalsavexStaticAssetWrapper(sa), project),
                Board b => new ZalsavexBoard(new ZalsavexBoardWrapper(b), project),
                AlmetiaComment c => new ZalsavexComment(new ZalsavexCommentWrapper(c), project),
                Frame f => new ZalsavexFrame(new ZalsavexFrameWrapper(f), project),
                SketchFreehand sf => new ZalsavexSketchFreehand(new ZalsavexSketchFreehandWrapper(sf), project),
                SketchLine sl => new ZalsavexSketchLine(new ZalsavexSketchLineWrapper(sl), project),
                SketchRectangle sr => new ZalsavexSketchRectangle(new ZalsavexSketchRectangleWrapper(sr), project),
                TextObject to => new ZalsavexText(new ZalsavexTextWrapper(to), project),
                AlmetiaMesh m => new ZalsavexMesh(new ZalsavexMeshWrapper(m), project),
                AlmetiaView v => new ZalsavexViewAsset(new ZalsavexViewWrapper(v), project),
                _ => new ZalsavexObject(new ZalsavexObjectWrapper(obj)),
            };
        }

        /// <summary>
        /// Builds one create operation per asset, broadcasting single inputs: a lone asset is
        /// reused for every transform, and a lone transform for every asset. For example, 1 asset
        /// and 3 transforms give max 3 and three instances of that asset, while 3 assets and 1
        /// transform place all three with the same matrix.
        /// </summary>
        public static List<IPendingConversion> CreateAssetInstancePendingConversions<T>(
            ZalsavexBoard board,
            List<ZalsavexAsset> assets,
            IList<IList<IList<double>>> transformations,
            List<string>? names,
            string internalTypeName,
            out List<Guid> instanceGuids)
        {
            List<IPendingConversion> pendingConversions = new List<IPendingConversion>();
            int max = Math.Max(assets.Count, transformations.Count);
            // Pre-filled with Guid.Empty so instanceGuids lines up with the input index; a slot
            // stays empty when its asset is null.
            instanceGuids = Enumerable.Repeat(Guid.Empty, max).ToList();

            for (int index = 0; index < max; index++)
            {
                // A null list or a missing entry gives an empty name; given names lose trailing
                // whitespace only.
                string name = names == null
                    ? string.Empty
                    : names.Count > index
                        ? names[index].TrimEnd()
                        : string.Empty;

                AlmetiaTransform? transformation = null;
                // With no transforms, the transformation stays null and is handed on as null to
                // the matrix conversion.
                if (transformations.Count > 0)
                {
                    transformation = new AlmetiaTransform
                    {
                        TransformMatrix = transformations[transformations.Count == 1 ? 0 : index],
                    };
                }

                // Unless one of the two lists has a single item, both are read at the same index,
                // so their counts are expected to match.
                var asset = (assets.Count == 1) ? assets[0] : assets[index];
                if (asset != null)
                {
                    Guid instanceId = Guid.NewGuid();
                    instanceGuids[index] = instanceId;
                    AssetInstanceConversion conversion = new AssetInstanceConversion(
                        name,
                        instanceId,
                        board.ObjectId,
                        asset.ObjectId,
                        ObjectConverter.TransformToTransformationMatrix(transformation),
                        string.Empty,
                        internalTypeName,
                        DomainChangeType.Create);
                    pendingConversions.Add(conversion);
                }
            }

            return pendingConversions;
        }

        // Return Bitmap from ByteArray.
        public static System.Drawing.Bitmap ConvertToBitmap(this byte[] byteArray)
        {
            // Copies the decoded image into a new Bitmap before the stream is disposed.
            // System.Drawing needs a bitmap's source stream to stay open for the bitmap's life, so
            // returning image itself would tie it to a closed stream.
            using (var stream = new MemoryStream(byteArray))
            using (var image = new System.Drawing.Bitmap(stream))
            {
                return new System.Drawing.Bitmap(image);
            }
        }

        public static System.Drawing.Bitmap ConvertResourceToBitmap(this byte[] imageBytes)
        {
            // We draw a resource with sizes of 16x16 pixels.
            // By drawing a 16x16 resource onto a 24x24 canvas we avoid anti-aliasing on the Grasshopper canvas.
            int resourceMargin = 4;
            // 4 + 16 + 4 = 24, so the 16x16 image sits centred with a 4-pixel transparent border
            // on each side.
            var canvas = new System.Drawing.Bitmap(24, 24);
            using (var g = System.Drawing.Graphics.FromImage(canvas))
            {
                g.Clear(SystemColor.Transparent);

                using (var stream = new MemoryStream(imageBytes))
                {
                    using (var bitmap = new System.Drawing.Bitmap(stream))
                    {
                        g.DrawImage(bitmap, resourceMargin, resourceMargin, 16, 16);
                        // Returning inside the using blocks disposes the Graphics, the stream and
                        // the source bitmap, but not canvas, which the caller then owns.
                        return canvas;
                    }
                }
            }
        }
        public static Task<TResult> RunWithRetries<TResult>(
            Func<CancellationToken, Task<TResult>> func,
            CancellationToken cancellationToken,
            ILogger? logger = null)
        {
            // Every call uses the same fixed policy and a 15-second timeout. Both are passed, with
            // the caller's token and optional logger, to TaskUtilities.RunWithRetriesAndTimeout,
            // which does the actual retrying.
            IRetryPolicy retryPolicy = StableConnectionRetryPolicy.StableConnectionExponentialBackoff;
            TimeSpan timeout = TimeSpan.FromSeconds(15);

            return TaskUtilities.RunWithRetriesAndTimeout(retryPolicy, timeout, func, cancellationToken, logger);
        }
    }
}
