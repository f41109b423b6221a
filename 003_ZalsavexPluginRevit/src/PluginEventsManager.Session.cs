using System.Linq;

namespace Zalsavex.Plugin.Revit;

/// <summary>
/// The sign-in and backend side of the plug-in events: what a login and a backend switch do to the document states.
/// </summary>
internal sealed partial class PluginEventsManager
{
    /// <summary>
    /// Starts the backend notifications and asks for the project configuration of every document: the active one
    /// first, without waiting, the others after it.
    /// </summary>
    private void OnLoggedIn()
    {
        var active = documentStateManager.Active;
        _ = notifications.StartAsync();

        _ = metadataManager.Request(active?.Project, active?.DocumentId, false);
        foreach (var state in documentStateManager.StreamingStates.Where(s => s != active))
        {
            _ = metadataManager.Request(state.Project, state.DocumentId, true);
        }
    }

    /// <summary>
    /// A switch to another backend resets every document state and asks the new backend for their project
    /// configuration, the active document first.
    /// </summary>
    private void OnBackendChanged()
    {
        var active = documentStateManager.Active;
        active?.Reset();
        foreach (var state in documentStateManager.StreamingStates.Where(s => s != active))
        {
            state.Reset();
        }

        _ = metadataManager.Request(active?.Project, active?.DocumentId, false);
        foreach (var state in documentStateManager.StreamingStates.Where(s => s != active))
        {
            _ = metadataManager.Request(state.Project, state.DocumentId, true);
        }
    }
}
