/*
 * Read-only color over a style color wrapper, with byte red, green and blue channels and an
 * optional alpha.
 */
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexStyleColor
    {
        private readonly IZalsavexStyleColorWrapper zalsavexStyleColor;
        internal IZalsavexStyleColorWrapper ZalsavexStyleColorImpl => zalsavexStyleColor;

        public byte G => zalsavexStyleColor.G;

        public byte B => zalsavexStyleColor.B;

        public byte R => zalsavexStyleColor.R;

        public double? A => zalsavexStyleColor.A;

        internal ZalsavexStyleColor(IZalsavexStyleColorWrapper zalsavexStyleColor)
        {
            this.zalsavexStyleColor = zalsavexStyleColor;
        }

        /// <summary>
        /// Prints the channels in R G B A order; a null alpha leaves a trailing space, e.g. 255 0 0
        /// followed by a space.
        /// </summary>
        public override string ToString() => $"{R} {G} {B} {A}";
    }
}
