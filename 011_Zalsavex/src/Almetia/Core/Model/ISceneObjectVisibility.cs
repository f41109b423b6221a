using System.Collections.Generic;
using System.Text.Json;


namespace Almetia.Core.Model
{
    /// <summary>
    /// //Scenes will all have a scene object visibility type associated with if objects in the scene are visible. The scene's object visibility will also have the clipping plane associated with the scene. The visibility  additionally will have a tree of type visibility objects with various visibility options that will be compared based on specificity. and have a list of differnet object visibility modes tied to a chain of ids on thier way to the object. The visibility will also have a Json blob describing how other system like rhino, revit, etc might want to display the scene.
    /// </summary>
    public interface ISceneObjectVisibility : IComplexObject, IReferable, IAlmetiaObject
    {
        /// <summary>
        /// Clipping planes are held in two forms: raw double arrays, and Geometry2.Plane values
        /// with transforms. Nothing in this contract ties the two lists' lengths together.
        /// </summary>
        List<double[]> ClippingPlanes { get; set; }
        List<Geometry2.Plane> ClippingPlanesWithTransforms { get; set; }

        /// <summary>
        /// Each visibility option below is nullable, and null means no value is set at this level.
        /// </summary>
        VisibilityOption ? ClippingPlanesVisibility { get; set; }

        VisibilityOption? ClippedObjectsVisibility { get; set; }

        VisibilityOption? ShadowsVisibility { get; set; }

        VisibilityOption? EdgesVisibility { get; set; }

        /// <summary>
        /// This property descibes a list of type visibility options. The type visibiltiy option models the idea that we want to be able to designate visibility by any number of types in the scene. More importantly, if there are object specific visibility modes described in the scene, they should override the scene and type visibility modes. This property itself is not nullable, but its as a property is because its more consistent for how the object design looks versus referencing the same object every time
        /// </summary>
        IEnumerable<TypeVisibility> TypeVisibility { get; set; }
    
        /// <summary>
        /// This is the most specific scene visibilty type. This property is similarly a list of specific chains of ids that describe if particular objects are visible, and include explicit declarations for showing something ie visible/invisible.
        /// </summary>

        IEnumerable<ObjectChainVisibility> ObjectVisibility { get; set; }

        /// <summary>
        /// Free-form JSON. JsonDocument is IDisposable, so replacing it leaves the old document to
        /// be disposed.
        /// </summary>
        JsonDocument CustomSceneVisibility { get; set; }

        /// <summary>
        /// EdgeType has a VisibilityReference member (10) with the same name.
        /// </summary>
        IAlmetiaObject VisibilityReference { get; set; }
    }
}
