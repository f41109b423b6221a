/*
 * A typed external-event handler. It opens the comment editor for the RevitComment given to Raise
 * and then refreshes the active view. Errors are logged but not shown to the user.
 */
using System;
using Autodesk.Revit.UI;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Revit.Comments;

namespace Zalsavex.Plugin.Revit.ExternalEvents
{
    internal class SelectCommentExternalEvent : ParametricExternalEvent<RevitComment>
    {
        private static ILogger logger;

        protected override void OnExecute(UIApplication app, RevitComment args)
        {
            try
            {
                // Null when Execute ran with nothing stored, because the base class then passes
                // default(T); in that case nothing is opened.
                if (args == null)
                {
                    return;
                }

                var commentEditor = PluginFacade.GetService<IRevitCommentEditorIntegration>();

                commentEditor.OpenEditorForComment(args);
                app.ActiveUIDocument.RefreshActiveView();
            }
            catch (Exception ex)
            {
                if (logger == null)
                {
                    logger = PluginFacade.GetLogger<SelectCommentExternalEvent>();
                }

                logger.LogError(ex, "Failed to open comment editor in Revit.");
            }
        }
    }
}
