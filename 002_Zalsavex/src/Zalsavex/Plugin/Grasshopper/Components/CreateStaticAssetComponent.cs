/*
 * Uploads local files as static assets to a project and outputs one asset slot for each input
 * path. TryGetTask checks the project and the path list, reads the optional names, and defers the
 * work to CreateAsset. CreateAsset skips paths with an unknown MIME type or a missing file. It
 * gives each accepted file a fresh Guid stored at that file's input index and builds one
 * FileConversion per file. All conversions run as one stream task. The StaticAssets that come back
 * are matched to those Guids, so output index i lines up with input path i, with null in the slots
 * for skipped or unmatched files.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Grasshopper.Kernel;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Pending;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Transport.Converters;
using Zalsavex.Plugin.Grasshopper.Extensions;
using Zalsavex.Plugin.Grasshopper.Parameters;
using Zalsavex.Plugin.VisualProgramming;
using Zalsavex.Plugin.VisualProgramming.Parameters;
using Zalsavex.Plugin.VisualProgramming.Resources;
using Microsoft.Extensions.Logging;
using Rhino;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Grasshopper.Components
{
    public class CreateStaticAssetComponent : EventTriggeredComponent<IEnumerable<GH_Asset>>
    {
        private static readonly ILogger logger = Plugin.LoggerFactory.GetCurrentClassLogger();

        public CreateStaticAssetComponent() : base(
            UIStrings_VP.CreateStaticAssetName,
            UIStrings_VP.CreateStaticAssetLabel,
            UIStrings_VP.CreateStaticAssetDesc,
            "Create")
        {
        }

        protected override Bitmap Icon => VisualProgramming.Utilities.ConvertResourceToBitmap(VisualProgramming.Resources.Icons.new_file_asset);

        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        public override Guid ComponentGuid => GlobalIdentifiers.CreateStaticAssetComponentGuid;

        protected override void RegisterInputParams(GH_InputParamManager pManager)
        {
            pManager.AddParameter(new ProjectParam(
                UIStrings_VP.ProjectParamName,
                UIStrings_VP.ProjectParamLabel,
                UIStrings_VP.GetProjectForAssetCreationInputDesc,
                GH_ParamAccess.item));
            pManager.AddTextParameter(
                UIStrings_VP.FilePathInputName,
                UIStrings_VP.FilePathInputLabel,
                UIStrings_VP.CreateStaticAssetPathInputDesc,
                GH_ParamAccess.list);
            pManager.AddTextParameter(
                UIStrings_VP.AssetNameParamName,
                UIStrings_VP.AssetNameParamLabel,
                UIStrings_VP.CreateStaticAssetNameInputDesc,
                GH_ParamAccess.list);
            // Index 2 is the names list; making it optional lets the component run with only
            // paths, in which case every asset takes its file name.
            pManager[2].Optional = true;
            // Base parameters follow the three inputs, so indices 0 to 2 stay fixed for
            // TryGetTask.
            base.RegisterInputParams(pManager);
        }

        protected override void RegisterOutputParams(GH_OutputParamManager pManager)
        {
            pManager.AddParameter(new AssetParam(
                UIStrings_VP.AssetParamName,
                UIStrings_VP.AssetParamLabel,
                UIStrings_VP.CreateStaticAssetOutputDesc,
                GH_ParamAccess.list));
        }

        protected override bool TryGetTask(IGH_DataAccess dataAccess, ref Func<CancellationToken, Task<IEnumerable<GH_Asset>>> task)
        {
            ZalsavexProject project = null;
            if (!dataAccess.GetData(0, ref project) || project == null)
            {
                this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Warning,
                    string.Format(UIStrings_VP.ErrorBadParameter, UIStrings_VP.ProjectParamName));
                return false;
            }
            List<string> filePaths = new List<string>();
            // GetDataList returns false when the path input has no data, which stops the solve
            // with a warning.
            if (!dataAccess.GetDataList(1, filePaths))
            {
                this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Warning,
                    string.Format(UIStrings_VP.ErrorBadParameter, UIStrings_VP.FilePathInputName));
                return false;
            }
            List<string> names = new List<string>();
            // The result is ignored because an empty names list is valid and simply makes every
            // file fall back to its file name.
            dataAccess.GetDataList(2, names);
            task = async token => await CreateAsset(project, filePaths, names, token);
            return true;
        }

        protected override void SetData(IGH_DataAccess dataAccess, IEnumerable<GH_Asset> data)
        {
            dataAccess.SetDataList(0, data);
        }

        private async Task<IEnumerable<GH_Asset>> CreateAsset(
            ZalsavexProject project,
            List<string> filePaths,
            List<string> names,
            CancellationToken token)
        {
            // One Guid.Empty placeholder per path keeps guids[i] aligned with filePaths[i] even
            // for skipped paths, which keep Guid.Empty and so receive no asset later.
            List<Guid> guids = Enumerable.Repeat(Guid.Empty, filePaths.Count).ToList();
            List<IPendingConversion> conversions = new List<IPendingConversion>();

            for (int i = 0; i < filePaths.Count; i++)
            {
                string filePath = filePaths[i];
                string extension;

                // The MIME check comes before the existence check, so an unsupported extension is
                // reported even for a missing file; the message shows the extension without the
                // dot in lower case, for example "plan.XYZ" gives "xyz".
                if (filePath.MimeTypeFromPath() == DomainMimeType.Unknown)
                {
                    extension = System.IO.Path.GetExtension(filePath).TrimStart('.').ToLower();
                    this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Warning,
                        string.Format(UIStrings_VP.ErrorFileExtensionNotSupported, extension));
                    continue;
                }

                if (!System.IO.File.Exists(filePath))
                {
                    this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Warning,
                        string.Format(UIStrings_VP.ErrorFileNotExist, filePath));
                    continue;
                }

                var guid = Guid.NewGuid();
                guids[i] = guid;
                // Names match paths by position, for example with three paths and one name, path 0
                // uses names[0] with trailing space removed, and paths 1 and 2 use their file
                // names such as "plan.pdf".
                string name = names.Count > i ? names[i].TrimEnd() : System.IO.Path.GetFileName(filePath);
                // The conversion carries the same guid stored in guids[i], which is how the result
                // is routed back to slot i.
                var conversion = new FileConversion(filePath, name, guid, filePath, "File", DomainChangeType.Create);
                conversions.Add(conversion);
            }

            var assets = new List<GH_Asset>();
            // With nothing accepted, an empty list is returned rather than a list of nulls, and no
            // upload is started.
            if (conversions.Count == 0)
            {
                return assets;
            }

            // All accepted files go out in a single stream task built from the pending conversions
            // and the project.
            var pr = await Utilities
                .CreateStreamTaskFromPendingConversions(conversions, project, token)
                .Start();

            // A failed run returns an empty list, and the exception message is shown only when one
            // is attached.
            if (!pr.IsSuccess)
            {
                if (pr.Exception != null)
                {
                    this.LogAndAddRuntimeMessage(logger, GH_RuntimeMessageLevel.Warning, pr.Exception.Message);
                }
                return assets;
            }

            // Pre-filling with nulls sized to filePaths.Count lets results be placed by index in
            // any order.
            assets.AddRange(new GH_Asset[filePaths.Count]);
            foreach (var cr in pr.ChangeResults.Select(cr => cr.ConversionResult))
            {
                // Only converted objects that are StaticAssets are kept; other object types from
                // the results are ignored.
                var objectAssets = ObjectConverter.ToAlmetia(cr.Objects).OfType<StaticAsset>();
                foreach (var objectAsset in objectAssets)
                {
                    // A linear scan over guids places each asset, for example guids [g0, Empty,
                    // g2] with an asset whose ObjectId is g2 fills assets[2] and leaves assets[1]
                    // null.
                    for (int i = 0; i < guids.Count; i++)
                    {
                        if (objectAsset.ObjectId == guids[i])
                        {
                            assets[i] = new GH_Asset(objectAsset, project);
                        }
                    }
                }
            }

            return assets;
        }
    }
}
