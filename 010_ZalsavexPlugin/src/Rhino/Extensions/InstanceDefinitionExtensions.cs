using System.Drawing;
using Zalsavex.Plugin.Resources;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects;

namespace Zalsavex.Plugin.Rhino.Extensions;

/// <summary>
/// Provides extension methods for <see cref="InstanceDefinition"/>.
/// </summary>
public static class InstanceDefinitionExtensions
{
    /// <summary>
    /// Returns a formatted string representation of the instance definition name for Almetia asset naming.
    /// </summary>
    public static string GetAlmetiaAssetName(this InstanceDefinition instanceDefinition)
    {
        // A blank or whitespace name becomes the localized Untitled text, so the asset name always
        // has a final part.
        var instanceDefinitionName = string.IsNullOrWhiteSpace(instanceDefinition.Name)
            ? UIStrings.Untitled
            : instanceDefinition.Name;
        return $"almetia:asset/{instanceDefinitionName}";
    }

    /// <summary>
    /// Generates a preview thumbnail bitmap for the instance definition.
    /// </summary>
    /// <remarks>
    /// <para>Renders a shaded perspective preview on the Rhino UI thread and waits up to 30 seconds for it to complete.</para>
    /// </remarks>
    /// <returns>A 256x256 <see cref="Bitmap"/> representing the instance definition, or <see langword="null"/> if rendering fails or does not complete in time.</returns>
    public static Bitmap? GetAlmetiaThumbnailBitmap(this InstanceDefinition instanceDefinition)
    {
        Size size = new(256, 256);
        Bitmap? bitmap = null;

        // Rendering has to run on the UI thread; this event lets the calling thread block until
        // the render finishes.
        ManualResetEvent completionEvent = new(false);

        RhinoApp.InvokeOnUiThread(() =>
        {
            try
            {
                bitmap = instanceDefinition.CreatePreviewBitmap(
                    DefinedViewportProjection.Perspective,
                    DisplayMode.Shaded,
                    size,
                    true);
            }
            catch (Exception)
            {
                bitmap = null;
            }
            finally
            {
                // Set in finally so the waiting thread is released even when rendering throws.
                completionEvent.Set();
            }
        });

        // Wait for the thumbnail generation to complete with a reasonable timeout
        // Timeout after 30 seconds to prevent indefinite blocking
        completionEvent.WaitOne(TimeSpan.FromSeconds(30));

        // After a timeout this is usually null, but the UI callback can still assign it later,
        // which this method does not observe.
        return bitmap;
    }
}
