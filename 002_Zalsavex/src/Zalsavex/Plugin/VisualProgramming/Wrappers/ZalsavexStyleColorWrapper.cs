/*
 * Exposes a style color's red, green and blue bytes and its optional alpha, read from the wrapped
 * color on each access.
 */
using Almetia.Core.Model;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexStyleColorWrapper : IZalsavexStyleColorWrapper
    {
        readonly StyleColor styleColor;
        internal StyleColor StyleColor => styleColor;

        public byte G => styleColor.G;
        public byte B => styleColor.B;
        public byte R => styleColor.R;
        /// <summary>
        /// Alpha is a nullable double, unlike the byte channels, and a null value passes through
        /// unchanged.
        /// </summary>
        public double? A => styleColor.A;
        internal ZalsavexStyleColorWrapper(StyleColor styleColor)
        {
            this.styleColor = styleColor;
        }
    }
}
