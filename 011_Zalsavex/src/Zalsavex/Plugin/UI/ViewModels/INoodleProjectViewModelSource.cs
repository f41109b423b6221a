/*
 * Supplies the active NoodleProjectViewModel as a read-only property.
 */
namespace Zalsavex.Plugin.UI.ViewModels
{
    public interface INoodleProjectViewModelSource
    {
        public NoodleProjectViewModel ActiveProjectViewModel { get; }
    }
}
