using Almetia.Core.Model.Geometry2;

namespace Almetia.Core.Model
{
    /// <summary>
    /// Interface that provides draw order properties.
    /// </summary>
    public interface IDrawOrder
    {
        /// <summary>
        /// The plane the element is being drawn on.
        /// </summary>
        Plane Plane { get; set; }

        /// <summary>
        /// The draw order of the element.
        /// </summary>
        double Order { get; set; }
    }
}
