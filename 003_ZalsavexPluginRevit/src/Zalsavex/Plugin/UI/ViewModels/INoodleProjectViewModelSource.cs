/*
 * Exposes the active project view model, or null when there is none.
 */
namespace Zalsavex.Plugin.UI.ViewModels;

public interface INoodleProjectViewModelSource
{
  NoodleProjectViewModel? ActiveProjectViewModel { get; }
}
