namespace Zalsavex.Plugin.Core.Models.Geometry
{
    /// <summary>
    /// Describes the schema of geometry data extracted from a host application.
    /// </summary>
    public interface IGeometrySchema
    {
        /// <summary>
        /// Returns true if geometry contains at least geometry element
        /// </summary>
        bool HasGeometry { get; }

        /// <summary>
        /// Returns the sum of all geometry objects contained.
        /// </summary>
        int TotalGeometryCount { get; }
    }
}
