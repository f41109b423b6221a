using System.Collections.Generic;
using System.Text.Json;
using Almetia.Core.Model.Geometry2;

namespace Almetia.Core.Serialization.Json.Model
{
    /// <summary>
    /// JSON form of a scene's visibility settings. Each flag is true for visible, false for
    /// hidden and null when not set at this level.
    /// </summary>
    public interface ISceneObjectVisibility : IAlmetiaObject
    {
        List<double[]> ClippingPlanes { get; set; }
        List<Plane> ClippingPlanesWithTransforms { get; set; }
        bool? ClippingPlanesVisibility { get; set; }
        bool? ClippedObjectsVisibility { get; set; }
        bool? ShadowsVisibility { get; set; }
        bool? EdgesVisibility { get; set; }
        IEnumerable<TypeVisibility> TypeVisibility { get; set; }
        IEnumerable<ObjectChainVisibility> ObjectVisibility { get; set; }
        JsonDocument CustomSceneVisibility { get; set; }
        IAlmetiaObject VisibilityReference { get; set; }
    }
}
