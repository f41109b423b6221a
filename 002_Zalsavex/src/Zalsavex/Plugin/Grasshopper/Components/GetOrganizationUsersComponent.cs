/*
 * Fetches the users of an organization given as input and outputs them as a list sorted by email.
 * TryGetTask rejects a missing or null organization with an error that names the parameter.
 * Otherwise it stores a delegate that takes a cancellation token and calls GetOrganizationUsers
 * with the captured organization. GetOrganizationUsers requests the users by organization.Id
 * through VisualProgramming.Utilities.RunWithRetries, and SetData writes the resulting sequence to
 * output 0.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Grasshopper.Extensions;
using Zalsavex.Plugin.Grasshopper.Parameters;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;
using Zalsavex.Plugin.VisualProgramming;

namespace Zalsavex.Plugin.Grasshopper.Components
{
  public class GetOrganizationUsersComponent : ZalsavexTaskCapableComponent<IEnumerable<ZalsavexUser>>
  {
    static readonly ILogger logger = Plugin.LoggerFactory.GetCurrentClassLogger();

    public GetOrganizationUsersComponent()
      : base(UIStrings_VP.GetOrgUsersName, UIStrings_VP.GetOrgUsersLabel, UIStrings_VP.GetOrgUsersDesc, "Get")
    {
    }

    public override Guid ComponentGuid => GlobalIdentifiers.GetOrganizationUsersComponentGuid;

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override Bitmap Icon => Icons.get_user.ConvertResourceToBitmap();

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      pManager.AddParameter(new OrganizationParam(UIStrings_VP.OrganizationParamName, UIStrings_VP.OrganizationParamLabel,
        UIStrings_VP.GetOrgUsersInputDesc, GH_ParamAccess.item));
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      pManager.AddParameter(new UserParam(UIStrings_VP.UserListParamName, UIStrings_VP.UserParamLabel,
        UIStrings_VP.GetOrgUsersOutputDesc, GH_ParamAccess.list));
    }

    protected override bool TryGetTask(IGH_DataAccess dataAccess, ref Func<CancellationToken, Task<IEnumerable<ZalsavexUser>>> task)
    {
      ZalsavexOrganization organization = null;
      // A failed read and a null item both end here, and task stays unassigned when false is
      // returned.
      if (!dataAccess.GetData(0, ref organization) || organization == null)
      {
        // The message is built by formatting ErrorBadParameter with the organization parameter's
        // name.
        this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error, string.Format(UIStrings_VP.ErrorBadParameter, UIStrings_VP.OrganizationParamName));
        return false;
      }

      task = async token => await GetOrganizationUsers(organization, token);
      return true;
    }

    protected override void SetData(IGH_DataAccess dataAccess, IEnumerable<ZalsavexUser> data)
    {
      dataAccess.SetDataList(0, data);
    }

    async Task<IEnumerable<ZalsavexUser>> GetOrganizationUsers(ZalsavexOrganization organization, CancellationToken token)
    {
      var users = await VisualProgramming.Utilities.RunWithRetries(
        c => Plugin.Instance.Transport.GetOrganizationUsers(organization.Id, c), token, logger);

      // A null response becomes an error message plus an empty sequence, so SetData receives an
      // empty list instead of null.
      if (users == null)
      {
        this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error, UIStrings_VP.ComponentRequestError);
        return Enumerable.Empty<ZalsavexUser>();
      }

      // OrderBy uses the default string comparer on Email, so "b@x" and "a@x" come out as "a@x",
      // "b@x". Each user is converted by UserConverter.ToAlmetia and then wrapped in
      // ZalsavexUserWrapper and ZalsavexUser. The mapping is deferred until the output enumerates
      // it.
      return users
        .OrderBy(u => u.Email)
        .Select(u => new ZalsavexUser(new VisualProgramming.Wrappers.ZalsavexUserWrapper(UserConverter.ToAlmetia(u))));
    }
  }
}
