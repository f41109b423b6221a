/*
 * Exposes the host application's main window as a native IntPtr handle.
 */
using System;

namespace Zalsavex.Plugin.UI.Abstractions
{
    public interface IHostWindow
    {
        IntPtr GetMainWindowHandle();
    }
}
