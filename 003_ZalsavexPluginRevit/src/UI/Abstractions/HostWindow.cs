using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.UI.Abstractions;

/// <summary>
/// Provides access to the host.
/// </summary>
internal class HostWindow : IHostWindow
{
    /// <inheritdoc/>
    public nint GetMainWindowHandle()
    {
        // Returns the host's top-level window handle, for use as a dialog owner.
        return RevitContext.UiApplication.MainWindowHandle;
    }
}
