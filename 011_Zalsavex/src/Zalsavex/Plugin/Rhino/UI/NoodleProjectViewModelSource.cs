/*
 * Exposes the project view model held by the plugin's current streaming state.
 */
using Zalsavex.Plugin.UI.ViewModels;

namespace Zalsavex.Plugin.Rhino.UI
{
    internal class NoodleProjectViewModelSource : INoodleProjectViewModelSource
    {
        public NoodleProjectViewModel ActiveProjectViewModel => PluginFacade.StreamingState.ProjectViewModel;
    }
}
