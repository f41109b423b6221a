/*
 * Supplies the native handle of the host's main window as an nint.
 */
using System;
using System.Windows.Forms;

namespace Zalsavex.Plugin.UI.Abstractions;

public interface IHostWindow
{
  nint GetMainWindowHandle();
}
