/*
 * Supplies the host application's main window as a native handle (nint).
 */
namespace Zalsavex.Plugin.UI.Abstractions;

public interface IHostWindow
{
    nint GetMainWindowHandle();
}
