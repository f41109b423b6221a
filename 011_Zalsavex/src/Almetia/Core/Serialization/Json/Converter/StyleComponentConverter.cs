/*
 * Converts style colors and style components between the core model and the JSON model.
 * Core-to-JSON dispatches on the runtime class of the component. JSON-to-core dispatches on its
 * numeric Type field: 1 for stroke, 2 for fill, 3 for text and 4 for arrow. Enum-valued settings
 * such as line style, alignment, arrow style and position travel as ints, and every component
 * branch reuses the color overloads.
 */
using System;
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter;

public static class StyleComponentConverter
{
    /// <summary>
    /// Copies the four channels R, G, B and A unchanged, and the overload below is its exact
    /// inverse.
    /// </summary>
    public static Model.StyleColor Convert(Core.Model.StyleColor color)
    {
        var jsonModelColor = new Model.StyleColor
        {
            R = color.R,
            G = color.G,
            B = color.B,
            A = color.A
        };

        return jsonModelColor;
    }

    public static Core.Model.StyleColor Convert(Model.StyleColor color)
    {
        var coreModelColor = new Core.Model.StyleColor
        {
            R = color.R,
            G = color.G,
            B = color.B,
            A = color.A
        };

        return coreModelColor;
    }

    public static Model.IStyleComponent Convert(Core.Model.IStyleComponent style)
    {
        Model.IStyleComponent jsonModel;
        
        // Cases match by type pattern, so a null style matches no case and reaches the default
        // branch.
        switch (style)
        {
            case Core.Model.StrokeComponent stroke:
                // The core line style is stored as a LineStyle object holding the enum as an int,
                // and the core line width is stored as Width. The reverse branch reads both back
                // from those same fields.
                jsonModel = new Model.StrokeComponent()
                {
                    Color = Convert(stroke.Color),
                    OrderIdx = stroke.OrderIdx,
                    LineStyle = new Model.LineStyle()
                    {
                        Type = (int)stroke.LineStyle
                    },
                    Width = stroke.LineWidth,
                };
                break;
            case Core.Model.FillComponent fill:
                jsonModel = new Model.FillComponent
                {
                    Color = Convert(fill.Color),
                    OrderIdx = fill.OrderIdx
                };
                break;
            case Core.Model.TextComponent text:
                jsonModel = new Model.TextComponent
                {
                    Alignment = (int)text.Alignment,
                    Color = Convert(text.Color),
                    Size = text.Size,
                    OrderIdx = text.OrderIdx
                };
                break;
            case Core.Model.ArrowComponent arrow:
                jsonModel = new Model.ArrowComponent()
                {
                    ArrowStyle = new Model.ArrowStyle()
                    {
                        Type = (int)arrow.ArrowStyle
                    },
                    Position = (int)arrow.Position,
                    Color = Convert(arrow.Color),
                    OrderIdx = arrow.OrderIdx,
                    ScaleFactor = arrow.ScaleFactor,
                };
                break;
            default:
                // Unrecognised component classes throw NotSupportedException. For a null style,
                // the GetType call here throws NullReferenceException instead.
                throw new NotSupportedException($"StyleComponent of type {style.GetType()} is not supported.");
        }
        
        return jsonModel;
    }

    public static Core.Model.IStyleComponent Convert(Model.IStyleComponent style)
    {
        Core.Model.IStyleComponent coreModel;
        
        // The Type number selects which class to read. If it disagrees with the object's actual
        // class, the as-cast yields null and the first member access throws
        // NullReferenceException.
        switch (style.Type)
        {
            case 1:
                var sjson = style as Model.StrokeComponent;
                coreModel = new Core.Model.StrokeComponent()
                {
                    Color = Convert(sjson.Color),
                    OrderIdx = sjson.OrderIdx,
                    LineStyle = (StrokeLineType)sjson.LineStyle.Type,
                    LineWidth = sjson.Width,
                };
                break;
            case 2:
                var fjson = style as Model.FillComponent;
                coreModel = new Core.Model.FillComponent()
                {
                    Color = Convert(fjson.Color),
                    OrderIdx = fjson.OrderIdx
                };
                break;
            case 3:
                var tjson = style as Model.TextComponent;
                coreModel = new Core.Model.TextComponent()
                {
                    Alignment = (TextAlignment)tjson.Alignment,
                    Size = tjson.Size,
                    Color = Convert(tjson.Color),
                    OrderIdx = tjson.OrderIdx
                };
                break;
            case 4:
                // The ArrowStyle object must be present, since its Type is read without a null
                // check; the same holds for LineStyle in the stroke branch.
                var ajson = style as Model.ArrowComponent;
                coreModel = new Core.Model.ArrowComponent()
                {
                    ArrowStyle = (ArrowType)ajson.ArrowStyle.Type,
                    Position = (ArrowPosition)ajson.Position,
                    Color = Convert(ajson.Color),
                    OrderIdx = ajson.OrderIdx,
                    ScaleFactor = ajson.ScaleFactor,
                };
                break;
            default:
                // Any Type outside 1 to 4 throws NotSupportedException naming the number.
                throw new NotSupportedException($"StyleComponent of type {style.Type} is not supported.");
        }

        return coreModel;
    }
}
