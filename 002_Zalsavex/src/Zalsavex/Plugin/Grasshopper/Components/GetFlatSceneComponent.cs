/*
 * Runs an asynchronous request for the flat scene of the board given as input and outputs the
 * returned objects as a list. TryGetTask checks the single board input and captures it in a
 * delegate that takes a cancellation token. That delegate calls GetFlatScene, whose result type
 * matches what SetData writes to output 0. GetFlatScene sends the request through
 * VisualProgramming.Utilities.RunWithRetries, sorts the objects and wraps each one with the
 * board's project.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Almetia.Core.Model;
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
  public class GetFlatSceneComponent : ZalsavexTaskCapableComponent<IEnumerable<ZalsavexObject>>
  {
    static readonly ILogger logger = Plugin.LoggerFactory.GetCurrentClassLogger();

    public GetFlatSceneComponent()
      : base(UIStrings_VP.GetFlatSceneName, UIStrings_VP.GetFlatSceneLabel, UIStrings_VP.GetFlatSceneDesc, "Get")
    {
    }

    public override Guid ComponentGuid => GlobalIdentifiers.GetFlatSceneComponentGuid;

    protected override Bitmap Icon => Icons.get_flatscene.ConvertResourceToBitmap();

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      pManager.AddParameter(new BoardParam(UIStrings_VP.FlatSceneParamName, UIStrings_VP.FlatSceneParamLabel,
        UIStrings_VP.GetFlatSceneInputDesc, GH_ParamAccess.item));
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      pManager.AddParameter(new ZalsavexObjectParam(UIStrings_VP.FlatSceneListParamName, UIStrings_VP.FlatSceneListParamLabel,
        UIStrings_VP.GetFlatSceneOutputDesc, GH_ParamAccess.list));
    }

    protected override bool TryGetTask(IGH_DataAccess dataAccess, ref Func<CancellationToken, Task<IEnumerable<ZalsavexObject>>> task)
    {
      ZalsavexBoard board = null;
      // A failed read and a null board both end here, and returning false leaves task unassigned.
      if (!dataAccess.GetData(0, ref board) || board == null)
      {
        this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error, UIStrings_VP.ErrorBoardNameEmpty);
        return false;
      }

      // The board is captured by the closure, and its Project and ObjectId are read only when the
      // delegate runs, not at this point.
      task = async token => await GetFlatScene(board.Project, board.ObjectId, token);
      return true;
    }

    protected override void SetData(IGH_DataAccess dataAccess, IEnumerable<ZalsavexObject> data)
    {
      dataAccess.SetDataList(0, data);
    }

    async Task<IEnumerable<ZalsavexObject>> GetFlatScene(ZalsavexProject project, Guid boardId, CancellationToken token)
    {
      var flatScene = await VisualProgramming.Utilities.RunWithRetries(
        c => Plugin.Instance.Transport.GetFlatSceneState(project.ToDomainProject(), boardId, true, false, c), token, logger);

      // A null result is reported as an error and replaced by an empty sequence, so SetData still
      // receives a list to write.
      if (flatScene == null)
      {
        this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error, UIStrings_VP.ComponentRequestError);
        return Enumerable.Empty<ZalsavexObject>();
      }

      // Sorts newest first, so timestamps 5, 9 and 7 come out as 9, 7, 5. Select is deferred, so
      // each object is converted by ObjectConverter.ToAlmetia and wrapped only when the output
      // enumerates it.
      return flatScene
        .OrderByDescending(c => c.CreatedTimestamp)
        .Select(q => VisualProgramming.Utilities.CreateWrapper(project, ObjectConverter.ToAlmetia(q)));
    }
  }
}
