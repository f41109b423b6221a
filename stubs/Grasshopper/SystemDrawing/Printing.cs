// Stand-in for System.Drawing.Printing.Margins (System.Drawing.Common), which the Rhino plug-in uses for the margins
// of a viewport's safe area: four plain values.
namespace System.Drawing.Printing
{
    public class Margins
    {
        public Margins(int left, int right, int top, int bottom)
        {
            Left = left;
            Right = right;
            Top = top;
            Bottom = bottom;
        }

        public int Left { get; set; }
        public int Right { get; set; }
        public int Top { get; set; }
        public int Bottom { get; set; }
    }
}
