/*
 * Exposes a wrapped text style's alignment, size and color as read-only values, reading through to
 * the wrapper on every access. Color builds a new ZalsavexStyleColor each time it is read.
 */
using Zalsavex.Plugin.VisualProgramming.Enums;
using Zalsavex.Plugin.VisualProgramming.Interfaces;

namespace Zalsavex.Plugin.VisualProgramming.Parameters
{
    public class ZalsavexTextStyle{
        readonly IZalsavexTextStyleWrapper zalsavexTextStyle;
        internal IZalsavexTextStyleWrapper ZalsavexTextStyleImpl { get => zalsavexTextStyle; }

        public TextAlignment Alignment => zalsavexTextStyle.Alignment;
        public double Size => zalsavexTextStyle.Size;
        public ZalsavexStyleColor Color => new(zalsavexTextStyle.Color);
        internal ZalsavexTextStyle(IZalsavexTextStyleWrapper zalsavexTextStyle)
        {
            this.zalsavexTextStyle = zalsavexTextStyle;
        }

        /// <summary>
        /// Formats the style as size, alignment and color, separated by " - ".
        /// </summary>
        public override string ToString() => $"{Size} - {Alignment} - {Color}";
    }
}
