using System;
using System.Drawing;
using System.Threading;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Zalsavex.Plugin.Rhino.Extensions
{
    /// <summary>
    /// Class defining the extension methods for <see cref="InstanceDefinition"/> types in the Rhino environment.
    /// </summary>
    public static class InstanceDefinitionExtensions
    {
        /// <summary>
        /// Get the asset name to be used in ALMETIA.
        /// </summary>
        /// <param name="instanceDefinition">The block instance definition.</param>
        /// <returns>The asset name to be used in ALMETIA in the form 'almetia:asset/&lt;the_asset_name&gt;'.</returns>
        public static string GetAlmetiaAssetName(this InstanceDefinition instanceDefinition)
        {
            // A null, empty or whitespace-only name falls back to the localised "Untitled" string,
            // so several unnamed blocks share one asset name.
            return $@"almetia:asset/{(
                !string.IsNullOrWhiteSpace(instanceDefinition.Name) 
                ? instanceDefinition.Name
                : Resources.UIStrings.Untitled)}";        
        }

        /// <summary>
        /// Capture the bitmap for thumbnail.
        /// </summary>
        /// <returns>The bitmap that can be used as the thumbnail image. Null if anything goes wrong.</returns>
        public static Bitmap GetAlmetiaThumbnailBitmap(this InstanceDefinition instanceDefinition)
        {
            // Thumbnail dimensions
            var thumbnailSize = new System.Drawing.Size(256, 256);

            // Stays null if the preview fails or the 30-second wait expires before the UI thread
            // runs the delegate.
            Bitmap bitmap = null;
            var waitHandle = new ManualResetEvent(false);

            // Creating the bitmap must run on the UI thread.
            // The wait handle is signalled regardless of outcome so the
            // caller is not left blocked for the full 30-second timeout.
            RhinoApp.InvokeOnUiThread(() =>
            {
                try
                {
                    // A fixed 256x256 shaded perspective preview, regardless of the block's
                    // proportions.
                    bitmap = instanceDefinition.CreatePreviewBitmap(
                        DefinedViewportProjection.Perspective,
                        DisplayMode.Shaded,
                        thumbnailSize,
                        true);
                }
                catch (Exception)
                {
                    // The exception is swallowed without logging, so callers see only a null
                    // bitmap.
                    bitmap = null;
                }
                finally
                {
                    waitHandle.Set();
                }
            });

            // Wait for the bitmap to be created (up to 30 seconds)
            _ = waitHandle.WaitOne(TimeSpan.FromSeconds(30));

            // A preview finishing after the timeout may still assign the bitmap, but the value has
            // already been returned.
            return bitmap;
        }
    }
}
