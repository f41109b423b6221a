/*
 * Defines a custom point object that stands in for a comment in a Rhino document. When drawn, it
 * places a DPI-scaled sprite icon next to its point, choosing the resolved or unresolved bitmap
 * from IsResolved. When added to a document, it writes a type tag into its attributes' user
 * dictionary.
 */
using System.IO;

using Rhino;
using Rhino.DocObjects;
using Rhino.DocObjects.Custom;
using Rhino.Geometry;
using Rhino.Display;
using Rhino.Runtime;

using Bitmap = System.Drawing.Bitmap;

using Zalsavex.Plugin.Resources;
using RWinForms = RhinoWindows.Forms;

namespace Zalsavex.Plugin.Rhino.Comments;

/// <summary>
/// Defines the Rhino object type that is used as a placeholder for comments.
/// </summary>
public class CommentRhinoObject : CustomPointObject
{
    const int IconSize = 20;
    public const string ZalsavexType = "AlmetiaComment";

    static readonly DisplayBitmap commentBitmap = new DisplayBitmap(new Bitmap(new MemoryStream(Icons.almetiaComment20)));
    static readonly DisplayBitmap resolvedCommentBitmap = new DisplayBitmap(new Bitmap(new MemoryStream(Icons.almetiaResolvedComment20)));

    /// <summary>
    /// This value is computed once, when the type is first used, so later DPI changes are not
    /// picked up.
    /// </summary>
    public static int ScaledIconSize { get; } = RWinForms.Dpi.ScaleInt(IconSize);
    /// <summary>
    /// Drives the choice of bitmap in OnDraw. CommentManager's transform handling copies this value
    /// from the root comment's status.
    /// </summary>
    public bool IsResolved { get; set; }

    public CommentRhinoObject() : base()
    { }

    public CommentRhinoObject(Point point, bool isResolved = false) : base(point)
    {
        IsResolved = isResolved;
    }

    protected override void OnAddToDocument(RhinoDoc doc)
    {
        base.OnAddToDocument(doc);
        // The tag is written after the base add, under the key "ZalsavexType", with ZalsavexType
        // as its value.
        Attributes.UserDictionary.Set("ZalsavexType", ZalsavexType);
    }

    protected override void OnDraw(DrawEventArgs e)
    {
        base.OnDraw(e);
        var viewport = e.Display.Viewport;
        if (viewport is not null)
        {
            Point2d p2 = viewport.WorldToClient(PointGeometry.Location);
            // Offset the icon above the object by half the size of the icon.
            p2.X += ScaledIconSize / 2d;
            // Client Y grows downward, so subtracting moves the icon up, while adding to X moves
            // it right. With a size of 20, a point at (100,100) draws at (110,90).
            p2.Y -= ScaledIconSize / 2d;
            DisplayBitmap bitmap = IsResolved ? resolvedCommentBitmap : commentBitmap;
            e.Display.DrawSprite(bitmap, p2, ScaledIconSize);
        }
    }
}
