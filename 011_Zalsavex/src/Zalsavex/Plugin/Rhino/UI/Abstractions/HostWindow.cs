/*
 * Gives UI code the native handle of Rhino's main window through the IHostWindow abstraction.
 */
using Zalsavex.Plugin.UI.Abstractions;
using Rhino;

namespace Zalsavex.Plugin.Rhino.UI.Abstractions;

/// <inheritdoc />
internal class HostWindow : IHostWindow
{
    /// <inheritdoc />
    public nint GetMainWindowHandle()
    {
        return RhinoApp.MainWindowHandle();
    }
}
