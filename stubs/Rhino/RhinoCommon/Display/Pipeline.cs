// Stand-in for RhinoCommon's display pipeline (Rhino.Display: DisplayConduit, DisplayPipeline, DrawEventArgs,
// DisplayBitmap, Color4f): conduits are called on every view redraw; the pipeline draws nothing.
using System.Drawing;
using Rhino.Geometry;

namespace Rhino.Display
{
    public abstract partial class DisplayConduit
    {
        internal enum Channel { PreDrawObjects, PostDrawObjects, DrawForeground }

        private static readonly List<DisplayConduit> Conduits = [];
        private bool enabled;

        internal static IEnumerable<DisplayConduit> EnabledConduits => Conduits.Where(c => c.Enabled).ToList();

        public bool Enabled
        {
            get => enabled;
            set
            {
                enabled = value;
                if (value && !Conduits.Contains(this)) Conduits.Add(this);
                if (!value) Conduits.Remove(this);
            }
        }

        protected virtual void PreDrawObjects(DrawEventArgs e) { }
        protected virtual void PostDrawObjects(DrawEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }

        internal void RaiseDraw(Channel channel, DrawEventArgs e)
        {
            switch (channel)
            {
                case Channel.PreDrawObjects: PreDrawObjects(e); break;
                case Channel.PostDrawObjects: PostDrawObjects(e); break;
                default: DrawForeground(e); break;
            }
        }
    }

    public partial class DrawEventArgs : EventArgs
    {
        internal DrawEventArgs(DisplayPipeline display, RhinoViewport viewport) { Display = display; Viewport = viewport; }

        public DisplayPipeline Display { get; }
        public RhinoViewport Viewport { get; }
    }

    /// <summary>The drawing calls of one redraw; nothing is drawn.</summary>
    public partial class DisplayPipeline
    {
        internal DisplayPipeline(RhinoViewport viewport) { Viewport = viewport; }

        public RhinoViewport Viewport { get; }

        public void Draw2dLine(System.Drawing.Point from, System.Drawing.Point to, Color color, float thickness) { }

        public void DrawSprite(DisplayBitmap bitmap, Point2d screenLocation, float size) { }
    }

    public partial class DisplayBitmap : IDisposable
    {
        public DisplayBitmap(Bitmap bitmap) { }

        public void Dispose() { }
    }

    public partial struct Color4f
    {
        public Color4f(Color color) : this(color.R / 255f, color.G / 255f, color.B / 255f, color.A / 255f) { }
        public Color4f(float red, float green, float blue, float alpha) { R = red; G = green; B = blue; A = alpha; }

        public float R { get; }
        public float G { get; }
        public float B { get; }
        public float A { get; }

        public Color AsSystemColor() =>
            Color.FromArgb((int)Math.Round(A * 255), (int)Math.Round(R * 255), (int)Math.Round(G * 255), (int)Math.Round(B * 255));
    }
}
