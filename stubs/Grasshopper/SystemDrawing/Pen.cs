// Stand-in for System.Drawing.Pen (System.Drawing.Common): the colour Graphics.DrawLine draws with (one pixel wide).
namespace System.Drawing
{
    public sealed class Pen : IDisposable
    {
        public Pen(Color color)
        {
            Color = color;
        }

        public Color Color { get; set; }

        public void Dispose()
        {
        }
    }
}
