/*
 * Fetches a project's assets through the plugin transport and outputs them as a Grasshopper asset
 * list, filtered by asset-type flags the user toggles in the context menu. The flags live in
 * `options`, start as all five kinds, are saved and restored as an int under "AssetTypes", and are
 * shown as the component message, for example "3d|Image|Misc|PDF|View". TryGetTask rejects an
 * empty selection or a missing project, and otherwise hands back a delegate that captures the
 * project and calls GetAssets. GetAssets maps the flags to server object types and category names,
 * requests with retries, wraps each converted object according to its runtime type, keeps those
 * whose category was selected and returns them sorted. SetData writes that list to output 0.
 */
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.VisualProgramming;
using Zalsavex.Plugin.Grasshopper.Extensions;
using Zalsavex.Plugin.Grasshopper.Parameters;
using Zalsavex.Plugin.VisualProgramming.Wrappers;

namespace Zalsavex.Plugin.Grasshopper.Components;

public class GetAssetsComponent : ZalsavexTaskCapableComponent<IEnumerable<GH_Asset>>
{
    public GetAssetsComponent() : base(
        Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.GetAssetsName,
        Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.GetAssetsLabel,
        Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.GetAssetsDesc,
        "Get")
    {
        // Builds the message from the default flags so the selection is visible before any Read or
        // toggle.
        this.UpdateMessage();
    }

    public override GH_Exposure Exposure => GH_Exposure.secondary;

    protected override System.Drawing.Bitmap Icon => VisualProgramming.Utilities.ConvertResourceToBitmap(Zalsavex.Plugin.VisualProgramming.Resources.Icons.get_asset);

    public override Guid ComponentGuid
    {
        get
        {
            return GlobalIdentifiers.GetAssetsComponentGuid;
        }
    }

    public override void AppendAdditionalMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalMenuItems(menu);

        Menu_AppendSeparator(menu);
        // Adds one checkable item per Options entry; the check mark reflects `options` when the
        // menu is built, and a click flips that entry's flag.
        foreach (var opt in Options)
            Menu_AppendItem(menu, opt.name, (_, __) => this.ToggleMenuItemAssetType(opt.value), true, this.options.HasFlag(opt.value));
    }

    protected override void RegisterInputParams(GH_Component.GH_InputParamManager pManager)
    {
        pManager.AddParameter(new Parameters.ProjectParam(
            Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.ProjectParamName,
            Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.ProjectParamLabel,
            Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.GetAssetsProjectInputDesc,
            GH_ParamAccess.item));
    }

    protected override void RegisterOutputParams(GH_Component.GH_OutputParamManager pManager)
    {
        pManager.AddParameter(new Parameters.AssetParam(
            Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.AssetListParamName,
            Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.AssetParamLabel,
            Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.GetAssetsOutputDesc,
            GH_ParamAccess.list));
    }

    public override bool Write(GH_IO.Serialization.GH_IWriter writer)
    {
        // The uint flags are stored as an int; all defined values fit, and Read casts the stored
        // value back.
        writer.SetInt32(OptionsSerializationLabel, (int)options);
        return base.Write(writer);
    }

    public override bool Read(GH_IO.Serialization.GH_IReader reader)
    {
        int value = 0;
        // If the key is absent, `options` keeps its current value (Default on a new instance), but
        // the message is refreshed either way.
        if (reader.TryGetInt32(OptionsSerializationLabel, ref value))
            this.options = (AssetType)value;
        this.UpdateMessage();
        return base.Read(reader);
    }

    /// <summary>
    /// Get the task this component does
    /// </summary>
    /// <param name="dataAccess">Grasshopper's data access object</param>
    /// <param name="task">The task to run</param>
    /// <returns>True if success, false otherwise</returns>
    protected override bool TryGetTask(
        IGH_DataAccess dataAccess,
        ref Func<System.Threading.CancellationToken, Task<IEnumerable<GH_Asset>>> task)
    {
        /* Check for valid options */
        if (this.options == AssetType.None)
        {
            // With every flag toggled off there is nothing to request, so no task is produced.
            this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error,
                Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.ErrorBadAssetType);
            return false;
        }

        /* Get the project object */
        VisualProgramming.Parameters.ZalsavexProject project = null;
        // Fails when input 0 gives no value or a null project; the ref task is then left
        // unassigned.
        if (!dataAccess.GetData(0, ref project) || project == null)
        {
            this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error,
                string.Format(Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.ErrorBadParameter, Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.ProjectParamName));
            return false;
        }

        // The delegate captures the project; no request is made until it is invoked with a token.
        task = async (token) => { return await GetAssets(project, token); };
        return true;
    }

    /// <summary>
    /// Set output data from asynchronous execution
    /// </summary>
    /// <param name="dataAccess">The data access object of the component solution</param>
    /// <param name="data">The result of the task</param>
    protected override void SetData(IGH_DataAccess dataAccess, IEnumerable<GH_Asset> data)
    {
        dataAccess.SetDataList(0, data);
    }

    /// <summary>
    /// Fetch assets
    /// </summary>
    /// <param name="project">The project to fetch assets from</param>
    /// <param name="token">The cancellation token for task interruption</param>
    /// <returns>A list of assets fetched from ZalsavexServer</returns>
    private async Task<IEnumerable<GH_Asset>> GetAssets(
        VisualProgramming.Parameters.ZalsavexProject project,
        System.Threading.CancellationToken token)
    {
        /* Get desired asset types */
        var types = new List<AlmetiaObjectType>();
        // `types` picks which server object kinds are requested, while `categories` picks which
        // wrapped assets survive the final filter; they differ because one StaticAsset type spans
        // several categories.
        var categories = new List<string>();
        if (this.options.HasFlag(AssetType.ThreeD))
        {
            // The "3d model" category covers both dynamic 3d assets and static 3d files.
            categories.Add("3d model");
            types.Add(AlmetiaObjectType.ThreeDModelDynamicAsset);
        }

        const AssetType staticAssets = AssetType.ThreeD | AssetType.Image | AssetType.PDF | AssetType.Misc;
        // Any static kind adds StaticAsset once; e.g. options = Image (2) gives types
        // [StaticAsset] and categories ["Image"], so static 3d models in the response are dropped
        // at the category check.
        if ((this.options & staticAssets) != AssetType.None)
            types.Add(AlmetiaObjectType.StaticAsset); // will pull static 3d too. Filter performed later

        if (this.options.HasFlag(AssetType.Image)) categories.Add("Image");
        if (this.options.HasFlag(AssetType.Misc)) categories.Add("Miscellaneous");
        if (this.options.HasFlag(AssetType.PDF)) categories.Add("PDF");

        // Views are their own object type and category, independent of the static kinds.
        if (this.options.HasFlag(AssetType.View))
        {
            types.Add(AlmetiaObjectType.View);
            categories.Add("View");
        }

        /* Get the assets */
        var assets = new List<GH_Asset>();
        var response = await VisualProgramming.Utilities.RunWithRetries(
            async (t) => await Plugin.Instance.Transport.GetAssets(project.ToDomainProject(), AssetTypeConverter.ToDomain(types), t),
            token, logger);
        // A null response is treated as a failed request; an empty list is returned so the output
        // still gets a list.
        if (response == null)
        {
            this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Error,
                Zalsavex.Plugin.VisualProgramming.Resources.UIStrings_VP.ComponentRequestError);
            return Enumerable.Empty<GH_Asset>();
        }

        // Converted objects can be null and are skipped.
        foreach (var a in response.Select(ObjectConverter.ToAlmetia))
        {
            if (a == null)
                continue;

            /* Instantiate correct type of Zalsavex asset */
            VisualProgramming.Parameters.ZalsavexAsset zalsavexAsset = (a switch
            {
                StaticAsset sa => new VisualProgramming.Parameters.ZalsavexStaticAsset(
                    new ZalsavexStaticAssetWrapper(sa), project),
                ThreeDModelDynamicAsset da => new VisualProgramming.Parameters.ZalsavexDynamicAsset(
                    new ZalsavexThreeDAssetWrapper(da), project),
                AlmetiaView v => new VisualProgramming.Parameters.ZalsavexViewAsset(
                    new ZalsavexViewWrapper(v), project),
                _ => null
            });

            // Objects of any other runtime type map to null and are dropped, as are assets whose
            // Category string is not among the selected ones.
            if (zalsavexAsset != null && categories.Contains(zalsavexAsset.Category))
                assets.Add(new GH_Asset(zalsavexAsset));
        }

        // Sorted with GH_Asset's default comparer.
        return assets.OrderBy(a => a);
    }

    /// <summary>
    /// Update the "message" (i.e. text displayed above component in Grasshopper)
    /// based on our current options selections
    /// </summary>
    private void UpdateMessage()
    {
        // Joins the shorthands of the set flags with '|' in Options order; e.g. ThreeD|View (17)
        // gives "3d|View", and None gives an empty message.
        var sb = new System.Text.StringBuilder();
        foreach (var opt in Options)
            if (this.options.HasFlag(opt.value))
            {
                if (sb.Length > 0) sb.Append('|');
                sb.Append(opt.shortHand);
            }

        this.Message = sb.ToString();
    }

    private void ToggleMenuItemAssetType(AssetType type)
    {
        // XOR flips only that bit, e.g. Default (31) ^ PDF (4) = 27; the message is refreshed and
        // the solution expired so outputs recompute with the new filter.
        options ^= type;
        this.UpdateMessage();
        this.ExpireSolution(true);
    }

    /// <summary>
    /// Key under which `options` is written and read in the document archive.
    /// </summary>
    private const string OptionsSerializationLabel = "AssetTypes";

    /// <summary>
    /// One bit per asset kind; Default sets all five, value 31.
    /// </summary>
    [Flags]
    private enum AssetType : uint
    {
        None = 0,
        ThreeD = 1 << 0, // 1
        Image = 1 << 1,  // 2
        PDF = 1 << 2,    // 4
        Misc = 1 << 3,   // 8
        View = 1 << 4,   // 16
        Default = ThreeD | Image | PDF | Misc | View
    };

    /// <summary>
    /// Holds the current selection; changed only by Read and by menu toggles.
    /// </summary>
    private AssetType options = AssetType.Default;

    /// <summary>
    /// Order here sets both menu order and message order; the names match the category strings
    /// GetAssets filters on.
    /// </summary>
    private readonly static List<(AssetType value, string name, string shortHand)> Options = new()
    {
        (AssetType.ThreeD, "3d model", "3d"),
        (AssetType.Image, "Image", "Image"),
        (AssetType.Misc, "Miscellaneous", "Misc"),
        (AssetType.PDF, "PDF", "PDF"),
        (AssetType.View, "View", "View"),
    };

    /// <summary>
    /// Shared by all instances for error logging.
    /// </summary>
    private static readonly Microsoft.Extensions.Logging.ILogger logger = Plugin.LoggerFactory.GetCurrentClassLogger();
}
