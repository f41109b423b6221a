/*
 * Style pieces attached to sketches and text through IStyleComponent arrays. The stroke, fill,
 * arrow and text components each fix their Type from StyleComponentType, carry an OrderIdx and
 * carry a StyleColor. StyleColor keeps red, green and blue as bytes (0 to 255) with an optional
 * alpha.
 */
using Almetia.Core.Model;


namespace Almetia.Core.Serialization.Json.Model
{
    public sealed class StyleColor
    {
        /* This is used to represent the color in almetia. Alpha = 1 refers to fully opaque
         */
         public byte R { get; set; }
         public byte G { get; set; }
         public byte B { get; set; }
         /// <summary>
         /// Alpha is a nullable double rather than a byte, so it is not on the 0 to 255 scale of R,
         /// G and B, and it may be absent.
         /// </summary>
         public double? A { get; set; }
     }
     public class LineStyle
     {
        public int Type {get;set;}
     }
     public class ArrowStyle
     {
        public int Type {get;set;}
     }
     public sealed class StrokeComponent : IStyleComponent
     {
        public int Type => (int) StyleComponentType.STROKE;
        public StyleColor Color {get;set;}
        public LineStyle LineStyle {get;set;}
        /// <summary>
        /// Stroke width is a whole number, unlike TextComponent.Size, which is a double.
        /// </summary>
        public int Width {get;set;}
        
        public double OrderIdx {get;set;}
     }

     public sealed class FillComponent : IStyleComponent
     {
        public int Type => (int) StyleComponentType.FILL;
        public StyleColor Color { get; set; }
        public double OrderIdx {get;set;}
     }
     public sealed class ArrowComponent : IStyleComponent
     {
        public int Type => (int) StyleComponentType.ARROW;
        public ArrowStyle ArrowStyle {get;set;}
        public int Position {get;set;}

        public StyleColor Color {get;set;}
        public double OrderIdx {get;set;}
        public double? ScaleFactor {get;set;}
     }

     public sealed class TextComponent : IStyleComponent
     {
        public int Type => (int) StyleComponentType.TEXT;
        public StyleColor Color {get;set;}
        public int Alignment {get;set;}
        public double Size {get;set;}
        public double OrderIdx {get;set;}
     }
}
