namespace Almetia.Core.Model
{
    /// <summary>
    /// An object that carries the full view state: a view reference, a camera, and scene
    /// visibility and display settings.
    /// </summary>
    public interface IViewObject : IViewReferrer, IViewer, ISceneObjectVisibility, ISceneObjectDisplay
    {
    }
}
