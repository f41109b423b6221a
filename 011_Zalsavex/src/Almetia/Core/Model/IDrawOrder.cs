using Almetia.Core.Model.Geometry2;

namespace Almetia.Core.Model
{
    /// <summary>
    /// An interface for object that have a specific draw order in project space is
    /// useful to determine how the objects will stack. Note that this will cause
    /// re-ordering of object in space to adjust. Also keep in mind that the order
    /// of children within their parent will become suspect to what object they are
    /// alognside when visualized in this way.
    /// </summary>
    public interface IDrawOrder
    {
        /// <summary>
        /// Order in which the object is drawn in project space. The order is respective
        /// on the z-axis meaning if 2 objects occope the same plane in space. Large
        /// numbers indicate that the object will be drawn on top of the object.
        /// </summary>
        double Order { get; set; }

        /// <summary>
        /// The orientation plane of the object.
        /// </summary>
        Plane Plane { get; set; }
    }
}
