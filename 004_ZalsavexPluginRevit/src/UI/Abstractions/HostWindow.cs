/*
 * Returns the native handle of Revit's main window, read from the UI application that RevitContext
 * holds.
 */
using Zalsavex.Plugin.Revit.Integration;
using Zalsavex.Plugin.UI.Abstractions;

namespace Zalsavex.Plugin.Revit.UI.Abstractions;

internal class HostWindow : IHostWindow
{
    public nint GetMainWindowHandle() =>
        RevitContext.UiApplication.MainWindowHandle;
}
