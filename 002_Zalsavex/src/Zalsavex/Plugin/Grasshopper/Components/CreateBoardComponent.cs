/*
 * Creates a board in a given project when the Run input fires. TryGetTask checks the project and
 * trimmed name inputs and returns a deferred call, which the base classes either queue as a
 * Grasshopper task or run synchronously. SetData then writes the resulting board to the single
 * output, and a null result from the transport or converter leaves that output null.
 */
using Grasshopper.Kernel;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Grasshopper.Extensions;
using Zalsavex.Plugin.Grasshopper.Parameters;
using Zalsavex.Plugin.VisualProgramming;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;
using Zalsavex.Plugin.VisualProgramming.Wrappers;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Grasshopper.Components;

public class CreateBoardComponent : EventTriggeredComponent<ZalsavexBoard>
{
    public CreateBoardComponent()
        : base(UIStrings_VP.CreateBoardName, UIStrings_VP.CreateBoardLabel, UIStrings_VP.CreateBoardDesc, "Create")
    {
    }

    public override Guid ComponentGuid => GlobalIdentifiers.CreateBoardComponentGuid;

    public override GH_Exposure Exposure => GH_Exposure.primary;

    protected override System.Drawing.Bitmap Icon => Zalsavex.Plugin.VisualProgramming.Utilities.ConvertResourceToBitmap(Zalsavex.Plugin.VisualProgramming.Resources.Icons.new_board);

    protected override void RegisterInputParams(GH_InputParamManager pManager)
    {
        pManager.AddParameter(new ProjectParam(UIStrings_VP.ProjectParamName, UIStrings_VP.ProjectParamLabel, UIStrings_VP.CreateBoardProjectInputDesc, GH_ParamAccess.item));
        pManager.AddTextParameter(UIStrings_VP.NameParamName, UIStrings_VP.NameParamLabel, UIStrings_VP.CreateBoarNameInputDesc, GH_ParamAccess.item);

        // This is called after the two inputs so they keep the indices 0 and 1 that TryGetTask
        // reads; the base appends the Run boolean as the last input.
        base.RegisterInputParams(pManager);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new BoardParam(UIStrings_VP.BoardParamName, UIStrings_VP.BoardParamLabel, UIStrings_VP.CreateBoardOutputDesc, GH_ParamAccess.item));
    }

    protected override bool TryGetTask(IGH_DataAccess dataAccess, ref Func<CancellationToken, Task<ZalsavexBoard>> task)
    {
        ZalsavexProject? project = default;
        // A missing or null project stops this iteration with an error. Returning false means no
        // task is built, so no output is set.
        if (!dataAccess.GetData(0, ref project) || project is null)
        {
            this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error,
                        string.Format(UIStrings_VP.ErrorBadParameter, UIStrings_VP.ProjectParamName));
            return false;
        }

        string name = string.Empty;
        if (!dataAccess.GetData(1, ref name))
        {
            this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error,
                        string.Format(UIStrings_VP.ErrorBadParameter, UIStrings_VP.NameParamName));
            return false;
        }

        // Trimming first turns a whitespace-only name such as "   " into an empty string that
        // fails the check below, while "  Level 1 " is sent as "Level 1".
        name = name.Trim();
        if (string.IsNullOrEmpty(name))
        {
            this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error,
                        UIStrings_VP.ErrorBoardNameEmpty);
            return false;
        }

        // The lambda captures the checked project and name. The base class supplies the token:
        // CancelToken when tasks are used, or CancellationToken.None when the call runs
        // synchronously.
        task = async (CancellationToken token) =>
        {
            return await CreateBoard(project, name, token);
        };
        return true;
    }

    protected override void SetData(IGH_DataAccess dataAccess, ZalsavexBoard? data)
    {
        dataAccess.SetData(0, data);
    }

    private static readonly Microsoft.Extensions.Logging.ILogger logger = Plugin.LoggerFactory.GetCurrentClassLogger();
    private static async Task<ZalsavexBoard?> CreateBoard(ZalsavexProject project, string name, CancellationToken token)
    {
        // The transport result is converted before it is wrapped, and the wrapped board keeps a
        // reference to the source project.
        var board = BoardConverter.ToAlmetia(await Plugin.Instance.Transport.CreateBoard(name, project.ToDomainProject(), token));
        return board is null ? default : new ZalsavexBoard(new ZalsavexBoardWrapper(board), project);
    }
}
