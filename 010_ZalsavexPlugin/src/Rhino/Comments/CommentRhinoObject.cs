using System.Drawing;
using System.IO;
using Zalsavex.Plugin.Resources;
using Rhino;
using Rhino.Display;
using Rhino.DocObjects.Custom;
using RhinoWindows.Forms;
using Point = Rhino.Geometry.Point;
using Point2d = Rhino.Geometry.Point2d;

namespace Zalsavex.Plugin.Rhino.Comments;

public class CommentRhinoObject : CustomPointObject
{
    private const int IconSize = 20;
    /// <summary>
    /// Stored under the "ZalsavexType" user dictionary key when added to a document; this value is
    /// what marks the object as a comment.
    /// </summary>
    public const string ZalsavexType = "AlmetiaComment";

    #region Scaling

    /// <summary>
    /// The icon size to use for drawing the comment icon (in client pixels).
    /// </summary>
    public static int ScaledIconSize { get; } = Dpi.ScaleInt(IconSize);

    #endregion

    #region Creation and Drawing

    private static readonly DisplayBitmap commentBitmap = new(new Bitmap(new MemoryStream(Icons.almetiaComment20)));
    private static readonly DisplayBitmap resolvedCommentBitmap = new(new Bitmap(new MemoryStream(Icons.almetiaResolvedComment20)));

    public bool IsResolved { get; set; }

    public CommentRhinoObject()
    {
    }

    public CommentRhinoObject(Point point, bool isResolved = false) : base(point)
    {
        IsResolved = isResolved;
    }

    protected override void OnAddToDocument(RhinoDoc doc)
    {
        base.OnAddToDocument(doc);
        Attributes.UserDictionary.Set("ZalsavexType", ZalsavexType);
    }

    protected override void OnDraw(DrawEventArgs e)
    {
        base.OnDraw(e);
        var vp = e.Display.Viewport;
        if (vp != null)
        {
            Point2d p = vp.WorldToClient(PointGeometry.Location);

            // Translate the icon so its bottom-left corner is at the comment point.
            p.X += ScaledIconSize / 2d;
            p.Y -= ScaledIconSize / 2d;

            var bitmap = this.IsResolved ? resolvedCommentBitmap : commentBitmap;
            e.Display.DrawSprite(bitmap, p, ScaledIconSize);
        }
    }

    #endregion
}
