/*
 * Grasshopper component that, when triggered, adds a user to a project with a chosen role and
 * outputs true once the request completes. TryGetTask reads the project and user inputs and
 * resolves the role from the optional text input, falling back to the role picked in the context
 * menu. It returns a deferred task that calls the plugin transport. The base class runs that task
 * and passes its result to SetData. The menu role is the component's own state: it is saved with
 * the document, shown as the component message, and any change re-runs the solution.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using System.Threading;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;

using Grasshopper.Kernel;

using Zalsavex.Plugin.VisualProgramming;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;

using Zalsavex.Plugin.Core.Enums;


namespace Zalsavex.Plugin.Grasshopper.Components
{
  public class AddUserToProjectComponent : EventTriggeredComponent<bool>
  {
    private const string RoleSerializationLabel = nameof(ProjectRole);

    private static readonly ILogger logger = Plugin.LoggerFactory.GetCurrentClassLogger();
    /// <summary>
    /// Menu-selected role, used whenever the role input is unconnected or its text cannot be
    /// parsed.
    /// </summary>
    private ProjectRole role = ProjectRole.Editor;


    public AddUserToProjectComponent() : 
      base(UIStrings_VP.AddUserToProjectName, UIStrings_VP.AddUserToProjectLabel, UIStrings_VP.AddUserToProjectDesc, "Create")
    {
      // Called here so the component label shows the default role before any menu pick or file
      // load.
      UpdateMessage();
    }

    public override Guid ComponentGuid => GlobalIdentifiers.AddUserToProjectComponentGuid;
    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override Bitmap Icon => VisualProgramming.Utilities.ConvertResourceToBitmap(VisualProgramming.Resources.Icons.add_user_to_project);


    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      pManager.AddParameter(new ProjectParam
      (
        UIStrings_VP.ProjectParamName,
        UIStrings_VP.ProjectParamLabel,
        UIStrings_VP.AddUserToProjectInputDesc,
        GH_ParamAccess.item
      ));
      pManager.AddParameter(new UserParam
      (
        UIStrings_VP.UserParamName,
        UIStrings_VP.UserParamLabel,
        UIStrings_VP.AddUserToProjectUserInputDesc,
        GH_ParamAccess.item
      ));
      pManager.AddTextParameter
      (
        UIStrings_VP.RoleParamName,
        UIStrings_VP.RoleParamLabel,
        UIStrings_VP.AddUserToProjectRoleInputDesc,
        GH_ParamAccess.item
      );
      // Index 2 is the role text input; making it optional lets the menu role apply when nothing
      // is connected.
      pManager[2].Optional = true;
      // The base inputs are appended after these three, so indices 0 to 2 used in TryGetTask stay
      // fixed.
      base.RegisterInputParams(pManager);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      pManager.AddBooleanParameter(
        UIStrings_VP.BooleanParamName,
        UIStrings_VP.BooleanParamName,
        UIStrings_VP.AddUserToProjectOutputDesc,
        GH_ParamAccess.item
      );
    }

    public override void AppendAdditionalMenuItems(ToolStripDropDown menu)
    {
      base.AppendAdditionalMenuItems(menu);

      GH_DocumentObject.Menu_AppendSeparator(menu);
      // The last argument ticks the item matching the current role; every item routes through
      // SetRole so the message and solution update too.
      GH_DocumentObject.Menu_AppendItem(menu, "Editor", (_, __) => SetRole(ProjectRole.Editor), true, role == ProjectRole.Editor);
      GH_DocumentObject.Menu_AppendItem(menu, "Viewer", (_, __) => SetRole(ProjectRole.Viewer), true, role == ProjectRole.Viewer);
      GH_DocumentObject.Menu_AppendItem(menu, "Reviewer", (_, __) => SetRole(ProjectRole.Reviewer), true, role == ProjectRole.Reviewer);
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
      // The role is stored as its integer enum value under the key "ProjectRole".
      writer.SetInt32(RoleSerializationLabel, (int)role);
      return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
      int roleInt = 0;
      // If a file has no stored role, the current role is kept; otherwise SetRole also refreshes
      // the message and expires the solution.
      if (reader.TryGetInt32(RoleSerializationLabel, ref roleInt))
        SetRole((ProjectRole)roleInt);

      return base.Read(reader);
    }


    protected override bool TryGetTask(IGH_DataAccess dataAccess, ref Func<CancellationToken, Task<bool>> task)
    {
      ZalsavexProject project = null;
      if (!dataAccess.GetData(0, ref project) || project == null)
      {
        this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error,
          string.Format(UIStrings_VP.ErrorBadParameter, UIStrings_VP.ProjectParamName));
        return false;
      }

      ZalsavexUser user = null;
      if (!dataAccess.GetData(1, ref user) || user == null)
      {
        this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error,
          string.Format(UIStrings_VP.ErrorBadParameter, UIStrings_VP.UserParamName));
        return false;
      }

      // Copied into a local so the task captures the role at solve time rather than a later menu
      // change.
      var userRole = role;
      string roleString = string.Empty;
      // GetData returns false when the input has no data, which leaves the menu role in place.
      if (dataAccess.GetData(2, ref roleString))
      {
        var r = roleString.GetProjectRole();
        if (!r.HasValue)
        {
          // For unrecognised text, an error is shown but userRole keeps the menu role and the
          // method still returns true, so the request is still sent.
          this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error,
            string.Format(UIStrings_VP.ErrorBadRole,  nameof(ProjectRole.Editor), nameof(ProjectRole.Viewer), nameof(ProjectRole.Reviewer)));
        }
        else 
        {
          userRole = r.Value;
        }
      }

      // Only builds the deferred work; nothing is sent until the base class invokes it with a
      // cancellation token.
      task = async (CancellationToken token) =>
      {
        return await AddUserToProject(project, user, userRole, token);
      };

      return true;
    }

    protected override void SetData(IGH_DataAccess dataAccess, bool data)
    {
      dataAccess.SetData(0, data);
    }


    private static async Task<bool> AddUserToProject (ZalsavexProject project, ZalsavexUser user, ProjectRole role, CancellationToken token)
    {
      await Plugin.Instance.Transport.AddUserToProject(user.Id, project.ToDomainProject(), role, token);
      // The result is true whenever the awaited transport call returns; a failure surfaces as an
      // exception from that call, not as false.
      return true;
    }


    private void SetRole (ProjectRole role)
    {
      this.role = role;
      UpdateMessage();
      ExpireSolution(true);
    }

    private void UpdateMessage ()
    {
      // Any role value outside the three cases, such as an undefined integer read from a file, is
      // shown as "Error".
      Message = role switch
      {
        ProjectRole.Editor => "Editor",
        ProjectRole.Reviewer => "Reviewer",
          ProjectRole.Viewer => "Viewer",
          _ => "Error"
      };
    }
  }
}
