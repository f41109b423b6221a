/*
 * Lists a project's boards through the plugin transport and outputs them as a Grasshopper list of
 * board values. TryGetTask checks that input 0 holds a project and, if so, hands back a delegate
 * that calls GetBoards with the token it receives; SetData writes a finished list to output 0.
 * GetBoards requests with retries, turns a null response into an error message and an empty list,
 * and otherwise orders boards by name, then converts and wraps each one together with the
 * originating project. It keeps no options and writes no extra state of its own.
 */
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Grasshopper.Extensions;
using Zalsavex.Plugin.VisualProgramming;
using Zalsavex.Plugin.VisualProgramming.Wrappers;

namespace Zalsavex.Plugin.Grasshopper.Components;
public class GetBoardsComponent : ZalsavexTaskCapableComponent<IEnumerable<VisualProgramming.Parameters.ZalsavexBoard>>
{
    public GetBoardsComponent() : base(
            Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.GetBoardsName,
            Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.GetBoardsLabel,
            Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.GetBoardsDesc,
            "Get")
    {
    }

    public override Guid ComponentGuid
    {
        get
        {
            return GlobalIdentifiers.GetBoardsComponentGuid;
        }
    }

    protected override System.Drawing.Bitmap Icon => VisualProgramming.Utilities.ConvertResourceToBitmap(Zalsavex.Plugin.VisualProgramming.Resources.Icons.get_board);

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddParameter(new Parameters.ProjectParam(
            Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.ProjectParamName,
            Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.ProjectParamLabel,
            Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.GetBoardsProjectInputDesc,
            GH_ParamAccess.item));
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new Parameters.BoardParam(
            Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.BoardListParamName,
            Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.BoardParamLabel,
            Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.GetBoardsOutputDesc,
            GH_ParamAccess.list));
    }

    /// <summary>
    /// Get the task this component does
    /// </summary>
    /// <param name="dataAccess">Grasshopper's data access object</param>
    /// <param name="task">The task to run</param>
    /// <returns>True if success, false otherwise</returns>
    protected override bool TryGetTask(
        IGH_DataAccess dataAccess,
        ref Func<System.Threading.CancellationToken, Task<IEnumerable<VisualProgramming.Parameters.ZalsavexBoard>>> task)
    {
        /* Get the project object */
        VisualProgramming.Parameters.ZalsavexProject project = null;
        // Fails when input 0 gives no value or a null project; no delegate is assigned and the
        // error is logged and shown on the component.
        if (!dataAccess.GetData(0, ref project) || project == null)
        {
            this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error,
                string.Format(Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.ErrorBadParameter, Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.ProjectParamName));
            return false;
        }

        // The delegate captures the project; the request happens only when it is invoked with a
        // token.
        task = async (token) => { return await GetBoards(project, token); };
        return true;
    }

    /// <summary>
    /// Set output data from asynchronous execution
    /// </summary>
    /// <param name="dataAccess">The data access object of the component solution</param>
    /// <param name="data">The result of the task</param>
    protected override void SetData(IGH_DataAccess dataAccess, IEnumerable<VisualProgramming.Parameters.ZalsavexBoard> data)
    {
        dataAccess.SetDataList(0, data);
    }

    /// <summary>
    /// Fetch boards
    /// </summary>
    /// <param name="project">The project to fetch boards from</param>
    /// <param name="token">The cancellation token for task interruption</param>
    /// <returns>A list of boards fetched from ZalsavexServer</returns>
    private async Task<IEnumerable<VisualProgramming.Parameters.ZalsavexBoard>> GetBoards(
        VisualProgramming.Parameters.ZalsavexProject project,
        System.Threading.CancellationToken token)
    {
        // The project is converted to its domain form inside the retried lambda, so each attempt
        // converts it again.
        var response = await VisualProgramming.Utilities.RunWithRetries(
            async (t) => await Plugin.Instance.Transport.ListBoards(project.ToDomainProject(), t),
            token, logger);
        // A null response counts as a failed request; an empty sequence is returned rather than
        // null.
        if (response == null)
        {
            this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error,
                Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.ComponentRequestError);
            return Enumerable.Empty<VisualProgramming.Parameters.ZalsavexBoard>();
        }
        // Ordering uses the transport board's Name before conversion; the Select is deferred, so
        // conversion and wrapping run when the sequence is enumerated, e.g. by SetDataList.
        return response
                .OrderBy(b => b.Name)
                .Select(b => new VisualProgramming.Parameters.ZalsavexBoard(new ZalsavexBoardWrapper(BoardConverter.ToAlmetia(b)), project));
    }

    /// <summary>
    /// Shared by all instances for request-error logging.
    /// </summary>
    private static readonly Microsoft.Extensions.Logging.ILogger logger = Plugin.LoggerFactory.GetCurrentClassLogger();
}
