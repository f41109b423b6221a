/*
 * Converts colours and style components between the core model and the JSON model. The
 * core-to-JSON direction picks the branch by the runtime class of the component. The JSON-to-core
 * direction picks it by the numeric Type: 1 is stroke, 2 is fill and 3 is text. Colours are copied
 * one channel at a time by the two colour overloads, which each component branch calls. Both
 * directions throw NotSupportedException for any kind they do not handle.
 */
using System;

using CoreModel = Almetia.Core.Model;
using JsonModel = Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    public static class StyleComponentConverter
    {
        /// <summary>
        /// Copies R, G, B and A unchanged, with no clamping or scaling.
        /// </summary>
        public static JsonModel.StyleColor Convert(CoreModel.StyleColor color)
        {
            return new JsonModel.StyleColor
            {
                R = color.R,
                G = color.G,
                B = color.B,
                A = color.A
            };
        }

        public static CoreModel.StyleColor Convert(JsonModel.StyleColor color)
        {
            return new CoreModel.StyleColor
            {
                R = color.R,
                G = color.G,
                B = color.B,
                A = color.A
            };
        }

        /// <summary>
        /// Chooses the branch by pattern matching on the concrete core class, so a new component
        /// class needs its own case here.
        /// </summary>
        public static JsonModel.IStyleComponent Convert(CoreModel.IStyleComponent style)
        {
            JsonModel.IStyleComponent json_style;

            switch (style)
            {
                case CoreModel.StrokeComponent stroke:
                    json_style = new JsonModel.StrokeComponent
                    {
                        Color = Convert(stroke.Color),
                        OrderIdx = stroke.OrderIdx,
                        LineStyle = new JsonModel.LineStyle
                        {
                            Type = (int)stroke.LineStyle
                        },
                        Width = stroke.LineWidth
                    };
                    break;
                case CoreModel.FillComponent fill:
                    json_style = new JsonModel.FillComponent
                    {
                        Color = Convert(fill.Color),
                        OrderIdx = fill.OrderIdx
                    };
                    break;
                case CoreModel.TextComponent text:
                    json_style = new JsonModel.TextComponent
                    {
                        Alignment = (int)text.Alignment,
                        Color = Convert(text.Color),
                        Size = text.Size,
                        OrderIdx = text.OrderIdx
                    };
                    break;
                // A null style matches no type pattern and lands here too, where style.GetType()
                // throws NullReferenceException.
                default:
                    throw new NotSupportedException(string.Format("StyleComponent of type {0} is not supported.", style.GetType()));
            }

            return json_style;
        }

        /// <summary>
        /// Relies on style.Type agreeing with the concrete JSON class, because each branch casts
        /// with as.
        /// </summary>
        public static CoreModel.IStyleComponent Convert(JsonModel.IStyleComponent style)
        {
            CoreModel.IStyleComponent core_style;

            switch (style.Type)
            {
                case 1:
                    // If Type says 1 but the object is not a StrokeComponent, stroke is null and
                    // reading stroke.Color throws NullReferenceException.
                    var stroke = style as JsonModel.StrokeComponent;
                    core_style = new CoreModel.StrokeComponent
                    {
                        Color = Convert(stroke.Color),
                        OrderIdx = stroke.OrderIdx,
                        LineStyle = (CoreModel.StrokeLineType)stroke.LineStyle.Type,
                        LineWidth = stroke.Width
                    };
                    break;
                case 2:
                    var fill = style as JsonModel.FillComponent;
                    core_style = new CoreModel.FillComponent
                    {
                        Color = Convert(fill.Color),
                        OrderIdx = fill.OrderIdx
                    };
                    break;
                case 3:
                    var text = style as JsonModel.TextComponent;
                    core_style = new CoreModel.TextComponent
                    {
                        Alignment = (CoreModel.TextAlignment)text.Alignment,
                        Size = text.Size,
                        Color = Convert(text.Color),
                        OrderIdx = text.OrderIdx
                    };
                    break;
                default:
                    // The message reports the numeric Type, because the object's class has not
                    // been matched at this point.
                    throw new NotSupportedException(string.Format("StyleComponent of type {0} is not supported.", style.Type));
            }

            return core_style;
        }
    }
}
