namespace Almetia.Core.Model
{
    /// <summary>
    /// Represents a camera view object which can be rendered.
    /// </summary>
    public interface IViewer : IComplexObject
    {
        Camera Camera { get; set; }

        IAlmetiaObject CameraTarget { get; set; }
        /// <summary>
        /// Nullable, so an unset constraint is distinct from false.
        /// </summary>
        bool? IsConstrained { get; set; }
        IAlmetiaObject ViewerReference { get; set; }
    }
}
