/*
 * Grasshopper component that, when triggered, creates instances of one or more assets on a board
 * and outputs the created instances. TryGetTask validates the board and asset inputs, collects the
 * optional transforms and names, checks list lengths and returns a deferred task.
 * CreateAssetInstance builds pending conversions that assign temporary instance ids and runs them
 * as a publish stream for the board's project. It then keeps only the published asset instances
 * whose ids match those it assigned. Failures are reported as runtime messages and yield an empty
 * list.
 */
using System;
using System.Linq;
using System.Drawing;
using System.Threading;
using Rhino.Geometry;
using Microsoft.Extensions.Logging;
using System.Threading.Tasks;
using Grasshopper.Kernel;
using System.Collections.Generic;

using Zalsavex.Plugin.VisualProgramming;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;

using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport.Converters;

using Zalsavex.Plugin.Rhino;
using Zalsavex.Plugin.Rhino.Conversions.Extensions;

using Zalsavex.Plugin.Grasshopper.Parameters;
using Zalsavex.Plugin.Grasshopper.Extensions;


namespace Zalsavex.Plugin.Grasshopper.Components
{
  public class CreateAssetInstanceComponent : EventTriggeredComponent<IEnumerable<GH_AssetInstance>>
  {
    private static readonly ILogger logger = Plugin.LoggerFactory.GetCurrentClassLogger();

    public CreateAssetInstanceComponent() : 
      base(UIStrings_VP.CreateAssetInstanceName, UIStrings_VP.CreateAssetInstanceLabel, UIStrings_VP.CreateAssetInstanceDesc, "Create")
      { }

    protected override Bitmap Icon => VisualProgramming.Utilities.ConvertResourceToBitmap(VisualProgramming.Resources.Icons.new_instance);
    public override GH_Exposure Exposure => GH_Exposure.secondary;

    public override Guid ComponentGuid => GlobalIdentifiers.CreateAssetInstanceComponentGuid;


    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
      pManager.AddParameter(new BoardParam
      (
        UIStrings_VP.BoardParamName,
        UIStrings_VP.BoardParamLabel,
        UIStrings_VP.CreateAssetInstanceBoardInputDesc,
        GH_ParamAccess.item
      ));
      pManager.AddParameter(new AssetParam
      (
        UIStrings_VP.AssetParamName,
        UIStrings_VP.AssetParamLabel,
        UIStrings_VP.CreateAssetInstanceAssetInputDesc,
        GH_ParamAccess.list
      ));
      pManager.AddTransformParameter
      (
        UIStrings_VP.TransformParamName,
        UIStrings_VP.TransformParamLabel,
        UIStrings_VP.CreateAssetInstanceTransformInputDesc,
        GH_ParamAccess.list
      );
      pManager.AddTextParameter
      (
        UIStrings_VP.NameParamName,
        UIStrings_VP.NameParamLabel,
        UIStrings_VP.CreateAssetInstanceNameInputDesc,
        GH_ParamAccess.list
      );
      // Transforms and names may be left unconnected; their empty lists are still passed on to the
      // pending-conversion builder.
      pManager[2].Optional = true;
      pManager[3].Optional = true;

      base.RegisterInputParams(pManager);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
      pManager.AddParameter(new AssetInstanceParam
      (
        UIStrings_VP.InstanceParamName,
        UIStrings_VP.InstanceParamLabel,
        UIStrings_VP.CreateAssetInstanceOutputDesc,
        GH_ParamAccess.list
      ));
    }

    protected override bool TryGetTask(IGH_DataAccess dataAccess, ref Func<CancellationToken, Task<IEnumerable<GH_AssetInstance>>> task)
    {
      ZalsavexBoard board = null;
      if (!dataAccess.GetData(0, ref board) || board == null)
      {
        this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error, 
          string.Format(UIStrings_VP.ErrorBadParameter, UIStrings_VP.BoardParamName));
        return false;
      }

      List<ZalsavexAsset> assets = new List<ZalsavexAsset>();
      // Rejects a missing list, an empty list, or one made only of nulls; a list with some nulls,
      // such as [asset, null], passes.
      if (!dataAccess.GetDataList(1, assets) || assets.Count == 0 || assets.All(a => a == null))
      {
        this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error,
          string.Format(UIStrings_VP.ErrorBadParameter, UIStrings_VP.AssetParamName));
        return false;
      }

      var transform = new List<Transform>();
      dataAccess.GetDataList(2, transform);

      var names = new List<string>();
      dataAccess.GetDataList(3, names);

      // A mismatch is only reported when both lists have more than one item: 1 asset with 5
      // transforms or 3 assets with 1 transform pass, while 3 assets with 2 transforms fail. Names
      // are not checked here.
      if (assets.Count > 1 && transform.Count > 1 && assets.Count != transform.Count)
      {
        this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error, UIStrings_VP.ErrorAssetCountMissmatch);
        return false;
      }

      task = async (CancellationToken token) =>
      {
        return await CreateAssetInstance(board, assets, transform, names, token);
      };

      return true;
    }

    protected override void SetData(IGH_DataAccess dataAccess, IEnumerable<GH_AssetInstance> data)
    {
      // Writes the created instances to output 0 as a list; an empty list is written when creation
      // failed.
      dataAccess.SetDataList(0, data);
    }


    private async Task<IEnumerable<GH_AssetInstance>> CreateAssetInstance
      (ZalsavexBoard board, List<ZalsavexAsset> assets, 
      List<Transform> transform, List<string> names, 
      CancellationToken token
      )
    {
      List<Guid> instanceIds;
      // Each transform is first converted with TransformToListsAndTranspose. The builder fills
      // instanceIds through its out parameter with the ids it assigned, and Start runs the stream
      // to completion before the result is inspected.
      PublishResult result = await Utilities.CreateStreamTaskFromPendingConversions
        (
          VisualProgramming.Utilities.CreateAssetInstancePendingConversions<Transform>
            (board, assets, transform.Select(q => q.TransformToListsAndTranspose()).ToList(), names, "GH_Asset", out instanceIds),
          board.Project,
          token
        ).Start();

      var output = new List<GH_AssetInstance>();
      // A failure without an exception returns the empty list with no runtime message.
      if (!result.IsSuccess)
      {
        if (result.Exception != null)
          this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error, result.Exception.Message);
        return output;
      }

      // Every change's conversion result is converted back, and only the asset instances among its
      // objects are considered.
      foreach (var change in result.ChangeResults.Select(cr => cr.ConversionResult))
      {
        foreach (var instance in ObjectConverter.ToAlmetia(change.Objects).OfType<Almetia.Core.Model.Assets.AlmetiaAssetInstance>())
        {
          // Matching against instanceIds drops any other asset instances in the publish result;
          // each match is wrapped together with the board's project.
          foreach (var tempId in instanceIds)
          {
            if (instance.ObjectId == tempId)
              output.Add(new GH_AssetInstance(instance, board.Project));
          }
        }
      }
      return output;
    }
  }
}
