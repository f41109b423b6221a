using Zalsavex.Plugin.UI.ViewModels;

namespace Zalsavex.Plugin.Rhino.UI;

// Bridges RhinoStreamingState (plugin layer) to the platform-agnostic INoodleProjectViewModelSource.
internal class NoodleProjectViewModelSource : INoodleProjectViewModelSource
{
    /// <summary>
    /// Reads the facade on every access, so it always returns whatever project view model the
    /// streaming state holds right now.
    /// </summary>
    public NoodleProjectViewModel ActiveProjectViewModel => PluginFacade.StreamingState.ProjectViewModel;
}
