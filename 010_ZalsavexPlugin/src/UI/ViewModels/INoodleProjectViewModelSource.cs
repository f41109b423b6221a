/*
 * Provides the currently active NoodleProjectViewModel to whatever needs it.
 */
namespace Zalsavex.Plugin.UI.ViewModels;

public interface INoodleProjectViewModelSource
{
    NoodleProjectViewModel ActiveProjectViewModel { get; }
}
