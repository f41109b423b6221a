/*
 * Toggles the ZalsavexPanel: the command opens the panel when it is hidden and closes it when it
 * is visible.
 */
using Zalsavex.Plugin.Resources;
using Rhino;
using Rhino.Commands;
using Rhino.UI;
using System;

namespace Zalsavex.Plugin.Rhino.UI
{
    public class ZalsavexPluginCommand : Command
    {
        public override string EnglishName
        {
            get { return "Plugin"; }
        }

        public override string LocalName => Commands.ZalsavexPlugin;

        protected override Result RunCommand(RhinoDoc rhinoDoc, RunMode mode)
        {
            Type type = typeof(ZalsavexPanel);

            if (!Panels.IsPanelVisible(type))
            {
                Panels.OpenPanel(type);
            }
            else
            {
                Panels.ClosePanel(type);
            }

            // Both branches end here, so the command reports Success whether it opened or closed
            // the panel.
            return Result.Success;
        }
    }
}
