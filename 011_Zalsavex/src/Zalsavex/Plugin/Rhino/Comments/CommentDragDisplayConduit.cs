using System.Drawing;

namespace Zalsavex.Plugin.Rhino.Comments;

// A conduit used when dragging a balloon
internal class CommentDragDisplayConduit : DisplayConduit
{
  // the origin of the object being dragged
  public Point3d Origin { get; set; }
  // the cursor position
  public System.Drawing.Point CursorScreen { get; set; }

  protected override void DrawForeground(DrawEventArgs e)
  {
    base.DrawForeground(e);

    if (!Enabled || e.Display.Viewport == null) return;

    DrawMoveLine(e.Display);
    DrawDestCircle(e.Display);
  }

  // uses the test icon size
  private void DrawMoveLine(DisplayPipeline dp)
  {
    // The line starts at the icon's upper-right corner, offset by half the scaled icon size from
    // the projected origin.
    var iconRadius = CommentRhinoObject.ScaledIconSize / 2;

    var point = dp.Viewport.WorldToClient(Origin);
    var pointScreen = new System.Drawing.Point((int)(point.X + iconRadius), (int)(point.Y - iconRadius));

    dp.Draw2dLine(pointScreen, CursorScreen, System.Drawing.Color.Black, 1);
  }

  // draw crosshair showing destination
  private void DrawDestCircle(DisplayPipeline dp)
  {
    // Two short thick diagonal lines draw an X at the cursor in the selection colour.
    var col = ApplicationSettings.AppearanceSettings.SelectedObjectColor;
    dp.Draw2dLine(new System.Drawing.Point(CursorScreen.X - 1, CursorScreen.Y - 1),
      new System.Drawing.Point(CursorScreen.X + 1, CursorScreen.Y + 1), col, 5);
    dp.Draw2dLine(new System.Drawing.Point(CursorScreen.X + 1, CursorScreen.Y - 1),
      new System.Drawing.Point(CursorScreen.X - 1, CursorScreen.Y + 1), col, 5);
  }
}
