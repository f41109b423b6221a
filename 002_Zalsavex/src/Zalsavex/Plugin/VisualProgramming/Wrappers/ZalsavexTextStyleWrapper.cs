/*
 * Wraps one text component as a style, exposing its alignment, its size and a color wrapper.
 */
using Almetia.Core.Model;
using Zalsavex.Plugin.VisualProgramming.Interfaces;
using Zalsavex.Plugin.VisualProgramming.Enums;
using TextAlignment = Zalsavex.Plugin.VisualProgramming.Enums.TextAlignment;

namespace Zalsavex.Plugin.VisualProgramming.Wrappers
{
    public class ZalsavexTextStyleWrapper : IZalsavexTextStyleWrapper
    {
        readonly TextComponent textStyle;
        internal TextComponent TextStyle => textStyle;
        /// <summary>
        /// Converts the model's alignment to the plugin's TextAlignment by numeric value, so the
        /// two enums must keep matching numbering.
        /// </summary>
        public TextAlignment Alignment => (TextAlignment) textStyle.Alignment;
        public double Size => textStyle.Size;
        /// <summary>
        /// A new color wrapper is built on each read.
        /// </summary>
        public IZalsavexStyleColorWrapper Color => new ZalsavexStyleColorWrapper(textStyle.Color);
        internal ZalsavexTextStyleWrapper(TextComponent textStyle)
        {
            this.textStyle = textStyle;
        }
    }
}
