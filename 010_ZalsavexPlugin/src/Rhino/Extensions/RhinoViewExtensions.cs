/*
 * Captures a thumbnail of a view on the UI thread while the calling thread waits up to 30 seconds
 * for it. The result is null if the capture threw or has not finished in time.
 */
using System.Drawing;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Rhino.Utilities;
using Rhino;
using Rhino.Display;

namespace Zalsavex.Plugin.Rhino.Extensions;

public static class RhinoViewExtensions
{
  public static Bitmap GetAlmetiaThumbnailBitmap(this RhinoView view, ILogger logger)
  {
    var aspect = (double)view.Bounds.Width / view.Bounds.Height;
    // The width is fixed at 512 and the height follows the view's aspect ratio, so a 1600×900 view
    // gives 512×288.
    var capture = new ViewCapture { Width = 512, Height = (int)(512.0 / aspect) };
    Bitmap bitmap = null;

    var mre = new ManualResetEvent(false);
    RhinoApp.InvokeOnUiThread(() =>
    {
      try
      {
        // This causes the selection highlight to temporarily be removed.
        using var _ = new SelectionCaptureScope(view);
        bitmap = capture.CaptureToBitmap(view);
      }
      catch (Exception ex)
      {
        logger.LogError(ex, "Failed to create bitmap.");
        bitmap = null;
      }
      finally
      {
        mre.Set();
      }
    });

    // Wait for creation of the bitmap.
    mre.WaitOne(TimeSpan.FromSeconds(30));
    return bitmap;
  }
}
