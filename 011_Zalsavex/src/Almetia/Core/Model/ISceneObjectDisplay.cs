using System.Collections.Generic;
using System.Text.Json;


namespace Almetia.Core.Model
{
    /// <summary>
    /// Scenes will all have a scene object display object associated with how they will be displayed. The scene's object display will also have a tree of type displays and have a list of differnet object display modes tied to a chain of ids on thier way to the object. The render display may also have a Json blob describing how other system like rhino, revit, etc might want to display the scene.
    /// </summary>
    public interface ISceneObjectDisplay : IComplexObject, IReferable, IAlmetiaObject
    {
        /// <summary>
        /// This property describes how rhino will display the object.  If the display mode is set to rendered, it will determine that display based on the scene defaults. Note that rhino's display modes are Rendered, Greyscale, Wireframe, and Ghosted and do not match the first 4 modes here or below.
        /// </summary>
        DisplayMode? SceneDisplayMode { get; set; }
        /// <summary>
        /// The display setting for ambient occulsion. The value is nullable and if null indicates an indeterminate state where the scene does not want to override the ao based on a greater server or the user preference.
        /// </summary>
        DisplayModifierOption? AmbientOcclusionDisplayModifier { get; set; }

        /// <summary>
        /// This property descibes a list of type display options. The type display option models the idea that we want to be able to designate display by any number of types in the scene. More importantly, if there are object specific display modes described in the scene, they should override the scene and type display modes. This property itself is not nullable, but its as a property is because its more consistent for how the object design looks versus referencing the same object every time
        /// </summary>
        IEnumerable<TypeDisplayMode> TypeDisplayMode { get; set; }

        /// <summary>
        /// This is the most specific scene display type. This property is similarly a list of specific chains of ids that describe how to dispaly particular objects, and include explicit declarations for showing something ie visible/invisible.
        /// </summary>
        IEnumerable<ObjectChainDisplayMode> ObjectDisplayMode { get; set; }

        /// <summary>
        /// A saved Json blob describing how to display the scene in ways specific to the source of the scene ie rhino, revit, cinema 4d, etc. The exact Json itself will vary depending on that context.
        /// </summary>
        JsonDocument CustomSceneDisplay { get; set; }

        /// <summary>
        /// Typed as IAlmetiaObject, so any object can be assigned here. EdgeType has a
        /// DisplayReference member (11) with the same name. ISceneObjectVisibility has the parallel
        /// VisibilityReference property.
        /// </summary>
        IAlmetiaObject DisplayReference { get; set; }
    }
}
