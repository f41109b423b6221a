/*
 * Publishes a list of Grasshopper geometry as a new dynamic asset in a project when Run fires.
 * TryGetTask reads the project, the geometry list and an optional name. CreateAsset tags the
 * conversion with a fresh stream id, runs a stream task that publishes the pending conversions,
 * then searches the converted objects for the dynamic asset carrying that id. That asset is output
 * wrapped with the project, and any failure or missing match gives a null output.
 */
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Grasshopper.Extensions;
using Zalsavex.Plugin.Grasshopper.Extracting;
using Zalsavex.Plugin.Grasshopper.Parameters;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Grasshopper.Components;

public class CreateDynamicAssetComponent : EventTriggeredComponent<GH_Asset>
{
    public CreateDynamicAssetComponent()
        : base(UIStrings_VP.CreateDynamicAssetName, UIStrings_VP.CreateDynamicAssetLabel, UIStrings_VP.CreateDynamicAssetDesc, "Create")
    {
    }

    protected override System.Drawing.Bitmap Icon => Zalsavex.Plugin.VisualProgramming.Utilities.ConvertResourceToBitmap(Zalsavex.Plugin.VisualProgramming.Resources.Icons.new_geometry_asset);

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    public override Guid ComponentGuid => GlobalIdentifiers.CreateDynamicAssetComponentGuid;

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new ProjectParam(UIStrings_VP.ProjectParamName, UIStrings_VP.ProjectParamLabel, UIStrings_VP.GetProjectForAssetCreationInputDesc, GH_ParamAccess.item));
        pManager.AddGeometryParameter(UIStrings_VP.GeometryInputName, UIStrings_VP.GeometryInputLabel, UIStrings_VP.CreateDynamicAssetGeometryInputDesc, GH_ParamAccess.list);
        pManager.AddTextParameter(UIStrings_VP.AssetNameParamName, UIStrings_VP.AssetNameParamLabel, UIStrings_VP.CreateDynamicAssetNameInputDesc, GH_ParamAccess.item);
        // Index 2 is the name input. It is optional, so an unconnected name falls back to the
        // component nickname, and the base appends the Run input after it.
        pManager[2].Optional = true;

        base.RegisterInputParams(pManager);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new AssetParam(UIStrings_VP.AssetParamName, UIStrings_VP.AssetParamLabel, UIStrings_VP.CreateDynamicAssetOutputDesc, GH_ParamAccess.item));
    }

    protected override bool TryGetTask(IGH_DataAccess dataAccess, ref Func<CancellationToken, Task<GH_Asset>> task)
    {
        ZalsavexProject? project = default;
        if (!dataAccess.GetData(0, ref project) || project is null)
        {
            this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error,
                        string.Format(UIStrings_VP.ErrorBadParameter, UIStrings_VP.ProjectParamName));
            return false;
        }

        List<IGH_GeometricGoo> geometry = new();
        // An absent or empty geometry list ends the iteration with no runtime message and no task.
        if (!dataAccess.GetDataList(1, geometry) || geometry.Count == 0)
        {
            return false;
        }

        // NickName is the default name. The result of GetData is ignored, so when no name is
        // supplied the nickname stays in place.
        string name = NickName;
        dataAccess.GetData(2, ref name);

        task = async (CancellationToken token) =>
        {
            return await CreateAsset(project, geometry, name, token);
        };
        return true;
    }

    protected override void SetData(IGH_DataAccess dataAccess, GH_Asset? data)
    {
        dataAccess.SetData(0, data);
    }

    private static readonly Microsoft.Extensions.Logging.ILogger logger = Plugin.LoggerFactory.GetCurrentClassLogger();

    /// <summary>
    /// This is an instance method, unlike the board component's static one, because the conversion
    /// list is built from this component.
    /// </summary>
    async Task<GH_Asset?> CreateAsset(ZalsavexProject project, List<IGH_GeometricGoo> geometry, string name, CancellationToken token)
    {
        // The new id is attached to the conversion here and later matched against each converted
        // object's ObjectId to find the created asset.
        var streamId = Guid.NewGuid();
        var conversions = new ComponentPendingConversionList();
        // Only trailing whitespace is removed from the name, and a null name passes through as
        // null.
        conversions.AddFromComponent(this, geometry, streamId, name?.TrimEnd(), token);

        var publishResult = await Utilities
            .CreateStreamTaskFromPendingConversions(conversions.Items, project, token)
            .Start()
            ;

        // On failure the exception message is reported when there is one. A failure without an
        // exception returns null with no message.
        if (!publishResult.IsSuccess)
        {
            if (publishResult.Exception != null)
            {
                this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error, publishResult.Exception.Message);
            }
            return default;
        }

        // Walks every change result's converted objects and returns the first
        // ThreeDModelDynamicAsset whose ObjectId equals streamId. If none matches, the output is
        // null.
        foreach (var cr in publishResult.ChangeResults.Select(cr => cr.ConversionResult))
        {
            foreach (var obj in ObjectConverter.ToAlmetia(cr.Objects))
            {
                if (obj is Almetia.Core.Model.Assets.ThreeDModelDynamicAsset asset && asset.ObjectId == streamId)
                {
                    return new Zalsavex.Plugin.Grasshopper.Parameters.GH_Asset(asset, project);
                }
            }
        }
        return default;
    }
}
