/*
 * Turns a persistence entity into a TitleBlockType when it carries a TitleBlock tag and parameter
 * declarations in which each of the four border keys holds a serialized 2D line. TryRead decodes
 * the two components, TryExtents takes the bounding box of the eight line end points, and
 * TryLineEnds evaluates each line at the start and end of its domain. Any missing, unparseable or
 * degenerate piece makes TryRead return false with a null result.
 */
using Zalsavex.Api.V1;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Data.Tag.V1;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Transport.V2;
using Google.Protobuf;

namespace Zalsavex.Plugin.Core.Services.StandardLibrary
{
    /// <summary>
    /// Builds title-block types from entities tagged TitleBlock whose parameter declarations hold all
    /// four border lines.
    /// </summary>
    internal static class TitleBlockTypeReader
    {
        /// <summary>
        /// Every key must be present for a read to succeed; their order does not change the result,
        /// since only minima and maxima are kept.
        /// </summary>
        private static readonly string[] BorderKeys =
        {
            TitleBlockType.BorderBottom,
            TitleBlockType.BorderRight,
            TitleBlockType.BorderTop,
            TitleBlockType.BorderLeft
        };

        public static bool TryRead(Entity entity, out TitleBlockType? titleBlock)
        {
            titleBlock = null;
            if (entity is null)
            {
                return false;
            }

            TagType? tag = null;
            ParameterDeclarations? declarations = null;
            foreach (var component in entity.Components)
            {
                // Components with any other type tag are ignored.
                if (component.TypeTag == ComponentTypeTags.TagType)
                {
                    tag = ComponentsParser.ParseMessage(component, TagType.Parser);
                }
                else if (component.TypeTag == ComponentTypeTags.ParameterDeclarations)
                {
                    declarations = ComponentsParser.ParseMessage(component, ParameterDeclarations.Parser);
                }
            }

            // Requires the TitleBlock tag category, parameter declarations, and valid extents. If a
            // component appears twice, the last one read wins.
            if (tag?.Category != TagCategory.TitleBlock || declarations is null || !TryExtents(declarations, out var width, out var height))
            {
                return false;
            }

            // The entity id becomes the asset id, and an empty GUID is rejected here rather than
            // passed to the TitleBlockType constructor.
            var assetId = ComponentsParser.ParseGuid(entity.EntityId);
            if (assetId == Guid.Empty)
            {
                return false;
            }

            titleBlock = new TitleBlockType(assetId, width, height);
            return true;
        }

        private static bool TryExtents(ParameterDeclarations declarations, out double width, out double height)
        {
            width = 0;
            height = 0;
            // Sentinel bounds that the first line's end points replace.
            var minimumX = double.MaxValue;
            var maximumX = double.MinValue;
            var minimumY = double.MaxValue;
            var maximumY = double.MinValue;

            foreach (var key in BorderKeys)
            {
                if (!TryLineEnds(declarations, key, out var firstX, out var firstY, out var secondX, out var secondY))
                {
                    return false;
                }

                minimumX = Math.Min(minimumX, Math.Min(firstX, secondX));
                maximumX = Math.Max(maximumX, Math.Max(firstX, secondX));
                minimumY = Math.Min(minimumY, Math.Min(firstY, secondY));
                maximumY = Math.Max(maximumY, Math.Max(firstY, secondY));
            }

            // Example: a bottom line from (0,0) to (0.42,0) and a right line from (0.42,0) to
            // (0.42,0.297), with matching top and left lines, give a width of 0.42 and a height of
            // 0.297.
            width = maximumX - minimumX;
            height = maximumY - minimumY;
            // Zero size rejects collapsed borders, for example four lines all lying on one
            // horizontal line give a height of 0, and infinite or NaN sizes are rejected too.
            return width > 0 && height > 0 && MathExtensions.IsFinite(width) && MathExtensions.IsFinite(height);
        }

        private static bool TryLineEnds(
            ParameterDeclarations declarations,
            string key,
            out double x0,
            out double y0,
            out double x1,
            out double y1)
        {
            x0 = 0;
            y0 = 0;
            x1 = 0;
            y1 = 0;
            // Fails when the key is absent, or when it has no default value or an empty one.
            if (!declarations.Declarations.TryGetValue(key, out var declaration)
                || declaration.DefaultValue == null
                || declaration.DefaultValue.Value.IsEmpty)
            {
                return false;
            }

            Zalsavex.Data.Geometry.V1.Curve2 geometry;
            try
            {
                // Malformed bytes make this border, and so the whole read, fail instead of
                // throwing.
                geometry = Zalsavex.Data.Geometry.V1.Curve2.Parser.ParseFrom(declaration.DefaultValue.Value);
            }
            catch (InvalidProtocolBufferException)
            {
                return false;
            }

            var line = geometry.Line;
            // A curve without a complete line, meaning origin, direction and domain, is rejected.
            if (line?.Origin is null || line.Dir is null || line.Domain is null)
            {
                return false;
            }

            // End points are Origin + Dir * t at the domain start and end. For example, origin
            // (0,0), direction (1,0) and domain 0 to 0.42 give (0,0) and (0.42,0); the direction
            // is used as stored, not normalized.
            x0 = line.Origin.X + (line.Dir.X * line.Domain.Start);
            y0 = line.Origin.Y + (line.Dir.Y * line.Domain.Start);
            x1 = line.Origin.X + (line.Dir.X * line.Domain.End);
            y1 = line.Origin.Y + (line.Dir.Y * line.Domain.End);
            return true;
        }
    }
}
