/*
 * Returns, from a list of title-block types, the one whose size lies nearest a requested width and
 * height, measured as the sum of the absolute width and height differences.
 */
using Zalsavex.Plugin.Core.Extensions;

namespace Zalsavex.Plugin.Core.Services.StandardLibrary.Extensions
{
    /// <summary>
    /// Selection helpers for title-block types.
    /// </summary>
    public static class TitleBlockTypeExtensions
    {
        /// <summary>
        /// Finds the type with the nearest width and height.
        /// </summary>
        public static TitleBlockType? ClosestTo(
            this IReadOnlyList<TitleBlockType> titleBlockTypes,
            double? widthMeters,
            double? heightMeters)
        {
            titleBlockTypes.ThrowIfNull();
            // A missing, zero or negative size returns null without scanning the list; an empty
            // list also returns null.
            if (!widthMeters.HasValue || !heightMeters.HasValue || widthMeters <= 0 || heightMeters <= 0)
            {
                return null;
            }

            var width = widthMeters.Value;
            var height = heightMeters.Value;
            TitleBlockType? closest = null;
            var smallestDifference = double.MaxValue;
            foreach (var candidate in titleBlockTypes)
            {
                var difference = Math.Abs(candidate.WidthMeters - width) + Math.Abs(candidate.HeightMeters - height);
                // Strict less-than keeps the earliest candidate on ties: for a 2 x 1 target, 1 x 1
                // and 3 x 1 both differ by 1, and the first one seen is kept.
                if (difference < smallestDifference)
                {
                    closest = candidate;
                    smallestDifference = difference;
                }
            }

            return closest;
        }
    }
}
