/*
 * Extension helpers that give Grasshopper components a login or logout context-menu entry, a login
 * gate, and a way to report a message both on the component and in the log.
 */
using System;
using System.Windows.Forms;
using Grasshopper.Kernel;
using Microsoft.Extensions.Logging;

namespace Zalsavex.Plugin.Grasshopper.Extensions
{
  internal static class ComponentExtensions
  {
    internal static void AddZalsavexLoginToContextMenu(this GH_Component component, ToolStripDropDown menu)
    {
      GH_DocumentObject.Menu_AppendSeparator(menu);

      // The label and the branch below both read IsUserLoggedIn, so the menu reflects the login
      // state at the moment it is built.
      var loginBtn = new ToolStripMenuItem(Plugin.Instance.UserCredentialsProvider.IsUserLoggedIn ? "Logout" : "Login");

      if (Plugin.Instance.UserCredentialsProvider.IsUserLoggedIn)
      {
        menu.Items.Add(Plugin.Instance.UserCredentialsProvider.GetUserCredentials().UserDisplayName);
        loginBtn.Click += (s, e) => { Plugin.Instance.AuthFlow.LogOut(); };
      }
      else
      {
        loginBtn.Click += async (s, e) =>
        {
          // ConfigureAwait(true) resumes on the captured context, so ExpireSolution runs after
          // login completes and the component recomputes with the new credentials.
          await Plugin.Instance.AuthFlow.Login(true).ConfigureAwait(true);
          component.ExpireSolution(true);
        };
      }

      menu.Items.Add(loginBtn);
    }

    internal static bool CheckLoginStatus(this GH_Component component, ILogger logger)
    {
      if (Plugin.Instance.UserCredentialsProvider.IsUserLoggedIn) return true;

      LogAndAddRuntimeMessage(component, logger, GH_RuntimeMessageLevel.Error, "Log in to Zalsavex from the context menu to access Zalsavex Grasshopper functionality");
      return false;
    }

    /// <summary>
    /// The runtime message uses the given level, but the log entry is always written as a warning.
    /// </summary>
    internal static void LogAndAddRuntimeMessage(this GH_Component component, ILogger logger, GH_RuntimeMessageLevel level, string message)
    {
      component.AddRuntimeMessage(level, message);
      logger.LogWarning("{Message}", message);
    }
  }
}
