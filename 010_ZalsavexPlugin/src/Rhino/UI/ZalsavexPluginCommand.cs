/*
 * Toggles the ZalsavexPanel: it opens the panel when hidden and closes it when visible. The
 * command returns Success in both cases.
 */
using Zalsavex.Plugin.Resources;
using Rhino;
using Rhino.Commands;
using Rhino.UI.Panels;

#nullable disable
namespace Zalsavex.Plugin.Rhino.UI;

public class ZalsavexPluginCommand : Command
{
    public override string EnglishName => "Plugin";
	public override string LocalName => Commands.ZalsavexPlugin;
	protected override Result RunCommand(RhinoDoc rhinoDoc, RunMode mode)
    {
	    Type panelType = typeof(ZalsavexPanel);
	    if (!Panels.IsPanelVisible(panelType))
		    Panels.OpenPanel(panelType);
	    else
		    Panels.ClosePanel(panelType);
	    return Result.Success;
    }
}
