using Zalsavex.Plugin.Resources;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using System;
using System.Drawing;
using System.Threading;

namespace Zalsavex.Plugin.Rhino.Extensions
{
    /// <summary>
    /// Extension methods for Rhino.DocObjects.InstanceDefinition.
    /// </summary>
    public static class InstanceDefinitionExtensions
    {
        /// <summary>
        /// Gets the name that Almetia will expect to receive for this block definition,
        /// i.e. its name preceded by the mandatory almetia:asset/ string
        /// </summary>
        /// <param name="instanceDefinition">The definition to get the Almetia name from.</param>
        /// <returns>Almetia name to expect to receive for this block definition.</returns>
        public static string GetAlmetiaAssetName(this InstanceDefinition instanceDefinition) =>
            $"almetia:asset/{(!string.IsNullOrWhiteSpace(instanceDefinition.Name) ? instanceDefinition.Name : UIStrings.Untitled)}";

        /// <summary>
        /// Creates a thumbnail image of an instance definition
        /// </summary>
        /// <param name="instanceDefinition">The definition</param>
        /// <returns>The created image</returns>
        public static Bitmap GetAlmetiaThumbnailBitmap(this InstanceDefinition instanceDefinition)
        {
            // Thumbnails are fixed at 256 by 256 pixels, whatever the definition's extent.
            Size size = new(256, 256);
            Bitmap thumbnail = null;

            // Signalled from the UI-thread callback so this thread can block until the preview
            // attempt ends, whether it succeeded or threw.
            var thumbGenEvent = new ManualResetEvent(false);

            RhinoApp.InvokeOnUiThread(new Action(() => 
            {
                try
                {
                    // The preview has to be made on the Rhino UI thread, so the work is marshalled
                    // there and this method can be called from a background thread.
                    thumbnail = instanceDefinition.CreatePreviewBitmap(DefinedViewportProjection.Perspective, DisplayMode.RenderPreview, size, true);
                }
                catch (Exception)
                {
                    // Any failure while rendering yields no thumbnail rather than an exception, so
                    // callers only need to handle null.
                    thumbnail = null;
                }
                finally
                {
                    thumbGenEvent.Set();
                }
            }));

            // The wait is capped at 30 seconds and its result is ignored, so on timeout this
            // returns whatever thumbnail holds at that moment, normally null.
            thumbGenEvent.WaitOne(TimeSpan.FromSeconds(30));
            return thumbnail;
        }

    }
}
