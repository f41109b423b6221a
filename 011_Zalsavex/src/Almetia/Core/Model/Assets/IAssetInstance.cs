using Almetia.Core.Model.Math;

namespace Almetia.Core.Model.Assets
{
    /// <summary>
    /// A placement of an asset: the asset (in full or as a reference), where it is placed and how
    /// it is drawn.
    /// </summary>
    public interface IAssetInstance : IContainedObject, IDrawOrder
    {
        IAlmetiaObject Asset { get; set; }

        /// <summary>
        /// Placement of the asset relative to its container.
        /// </summary>
        Transform Transform { get; set; }

        string Name { get; set; }

        double? Height { get; set; }

        double? Width { get; set; }

        IStyleComponent[] Styles { get; set; }
    }
}
