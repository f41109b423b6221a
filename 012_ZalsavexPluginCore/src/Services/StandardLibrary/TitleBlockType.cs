/*
 * Holds one title-block type: its asset id and its width and height in meters. The four constants
 * are the parameter keys under which its border lines are declared.
 */
using Zalsavex.Plugin.Core.Extensions;

namespace Zalsavex.Plugin.Core.Services.StandardLibrary
{
    /// <summary>
    /// A title-block type defined by four border lines.
    /// </summary>
    public sealed class TitleBlockType
    {
        public const string BorderBottom = "line_border_bottom";
        public const string BorderRight = "line_border_right";
        public const string BorderTop = "line_border_top";
        public const string BorderLeft = "line_border_left";

        public Guid AssetId { get; }

        public double WidthMeters { get; }

        public double HeightMeters { get; }

        public TitleBlockType(Guid assetId, double widthMeters, double heightMeters)
        {
            // The asset id goes through ThrowIfEmpty, while width and height are stored as given,
            // with no range check here.
            AssetId = assetId.ThrowIfEmpty();
            WidthMeters = widthMeters;
            HeightMeters = heightMeters;
        }
    }
}
