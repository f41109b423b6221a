using Almetia.Core.Model;

namespace Almetia.Core.Serialization.Json.Model
{
    /// <summary>
    /// A JSON object with a camera: it looks at CameraTarget, optionally through another viewer.
    /// </summary>
    public interface IViewer : IAlmetiaObject
    {
        Camera Camera { get; set; }
        IAlmetiaObject CameraTarget { get; set; }
        bool? IsConstrained { get; set; }
        IAlmetiaObject ViewerReference { get; set; }
    }
}
