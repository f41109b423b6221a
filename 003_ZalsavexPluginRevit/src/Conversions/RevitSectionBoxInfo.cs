using Autodesk.Revit.DB;
using Zalsavex.Plugin.Core;

namespace Zalsavex.Plugin.Revit.Conversions
{
    /// <summary>
    /// Provides a wrapper for the Revit application API-based section box information.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("CodeQuality", "IDE1006:Naming Styles", Justification = "Code is readable this way.")]
    public sealed class RevitSectionBoxInfo
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="RevitSectionBoxInfo"/> class.
        /// </summary>
        /// <param name="origin">Section box origin point.</param>
        /// <param name="basisX">Section box basis X vector.</param>
        /// <param name="basisY">Section box basis Y vector.</param>
        /// <param name="basisZ">Section box basis Z vector.</param>
        /// <param name="min">Section box XYZ min.</param>
        /// <param name="max">Section box XYZ max.</param>
        public RevitSectionBoxInfo(XYZ origin, XYZ basisX, XYZ basisY,  XYZ basisZ, XYZ min, XYZ max)
        {
            // Every part is required; any null argument stops construction.
            this.Origin = origin.ThrowIfNull();
            this.BasisX = basisX.ThrowIfNull();
            this.BasisY = basisY.ThrowIfNull();
            this.BasisZ = basisZ.ThrowIfNull();

            // Min and Max are kept as given, in the box's own coordinate system defined by the
            // transform.
            this.Min = min.ThrowIfNull();
            this.Max = max.ThrowIfNull();
        }

        /// <summary>
        /// Gets the section box origin.
        /// </summary>
        public XYZ Origin { get; }

        /// <summary>
        /// Gets the section box basis X vector.
        /// </summary>
        public XYZ BasisX { get; }

        /// <summary>
        /// Gets the section box basis Y vector.
        /// </summary>
        public XYZ BasisY { get; }

        /// <summary>
        /// Gets the section box basis Z vector.
        /// </summary>
        public XYZ BasisZ { get; }

        /// <summary>
        /// Gets the section box bounding box min.
        /// </summary>
        public XYZ Min { get; }

        /// <summary>
        /// Gets the section box bounding box max.
        /// </summary>
        public XYZ Max { get; }

        /// <summary>
        /// Creates a new instance of the <see cref="RevitSectionBoxInfo"/> out of the <see cref="BoundingBoxXYZ"/> instance.
        /// </summary>
        /// <param name="sectionBox">Section box instance from the view.</param>
        public static RevitSectionBoxInfo FromBoundingBox(BoundingBoxXYZ sectionBox)
        {
            // The transform gives the box's orientation in the model and min and max give its
            // extent, so both are needed to rebuild the box.
            sectionBox.ThrowIfNull();
            var transform = sectionBox.Transform;

            return new(transform.Origin, transform.BasisX, transform.BasisY, transform.BasisZ, sectionBox.Min, sectionBox.Max);
        }
    }
}
