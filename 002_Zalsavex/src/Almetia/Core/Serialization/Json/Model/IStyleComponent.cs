/*
 * A style component with a read-only int Type, a settable color and an order index. The nested
 * StyleType holds the codes 1 to 3 for stroke, fill and text.
 */
namespace Almetia.Core.Serialization.Json.Model
{
    public interface IStyleComponent
    {
        public static class StyleType
        {
            public const int StrokeComponent = 1;
            public const int FillComponent = 2;
            public const int TextComponent = 3;
        }
        
        int Type { get; }
        
        StyleColor Color { get; set; }
        
        double OrderIdx { get; set; }
    }
}
