using Rhino.Display;
using System;
using System.Drawing;
using System.Threading;

namespace Zalsavex.Plugin.Rhino.Extensions
{
    using Microsoft.Extensions.Logging;
    using Plugin.Rhino.Utilities;

    /// <summary>
    /// Class of extension methods for the <see cref="RhinoView"/> classes.
    /// </summary>
    public static class RhinoViewExtensions
    {
        /// <summary>
        /// Capture the ALMETIA thumbnail bitmap for a given <see cref="RhinoView"/>.
        /// </summary>
        /// <param name="view">The view being assessed.</param>
        /// <param name="logger">An optional logger.</param>
        /// <returns>The bitmap that can be used as the thumbnail image. Null if anything goes wrong.</returns>
        public static Bitmap GetAlmetiaThumbnailBitmap(this RhinoView view, ILogger logger)
        {
            // Set the capture width as 512 and use the width-to-height ratio to get the height
            var aspectRatio = view.Bounds.Width / (double)view.Bounds.Height;

            // With a 1600x900 viewport the ratio is about 1.78, so the capture is 512x288; the
            // cast truncates any fractional height.
            var capture = new ViewCapture
            {
                Width = 512,
                Height = (int)(512 / aspectRatio) // Keep the aspect ratio of the Rhinoceros viewport.
            };

            // Written by the UI-thread delegate and read here after the wait, so it stays null if
            // the wait times out first.
            Bitmap bitmap = null;
            var waitHandle = new ManualResetEvent(false);

            // Creating the bitmap must run on the UI thread.
            global::Rhino.RhinoApp.InvokeOnUiThread(() =>
            {
                // Every path through this delegate must reach the finally block, or the caller
                // blocks for the full timeout.
                try
                {
                    // Rhino captures objects selected at PreDrawObject regardless of layer/
                    // object visibility; clear the selection for the capture to avoid that.
                    using (new SelectionCaptureScope(view))
                        bitmap = capture.CaptureToBitmap(view);
                }
                catch (Exception exception)
                {
                    // The logger is called without a null check here, so a null logger would throw
                    // inside the catch before the bitmap is reset.
                    logger.LogError(exception, "Failed to create bitmap.");
                    bitmap = null;
                }
                finally
                {
                    // Signalled on success and failure alike so the waiting thread can return at
                    // once.
                    waitHandle.Set();
                }
            });

            // Wait for the bitmap to be created (up to 30 seconds)
            _ = waitHandle.WaitOne(TimeSpan.FromSeconds(30));

            // Null if capture failed or did not finish within 30 seconds; a late capture may still
            // assign the bitmap after this returns.
            return bitmap;
        }
    }
}
