using System.Collections.Generic;
using System.Text.Json;

namespace Almetia.Core.Serialization.Json.Model
{
    /// <summary>
    /// JSON form of a scene's display settings; display modes are sent as their numbers.
    /// </summary>
    public interface ISceneObjectDisplay : IAlmetiaObject
    {
        int? DisplayMode { get; set; }
        bool? AmbientOcclusionDisplayModifier { get; set; }
        IEnumerable<TypeDisplayMode> TypeDisplayMode { get; set; }
        IEnumerable<ObjectChainDisplayMode> ObjectDisplayMode { get; set; }
        JsonDocument CustomSceneDisplay { get; set; }
        IAlmetiaObject DisplayReference { get; set; }
    }
}
