using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Logging;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Streaming;
using Zalsavex.Plugin.Rhino.Conversions;
using CoreFingerprintValidationOptions = Zalsavex.Plugin.Core.Streaming.FingerprintValidationOptions;

namespace Zalsavex.Plugin.Rhino.Streaming
{
    /// <summary>
    /// The stream task that publishes a document's pending conversions to the selected project.
    /// </summary>
    internal partial class GeometryPublishingService
    {
        /// <summary>
        /// The owning model of the last task's conversions; the publishing pipeline advances its
        /// asset's changeset version as changesets are accepted.
        /// </summary>
        private Core.Models.Domain.DomainDocumentAssetReference lastOwningModel;

        /// <summary>
        /// The initial publish names the asset it creates; incremental streams go to the asset that
        /// is already selected. Each stream converts with fresh options, so the model published
        /// last seeds their owning model: its version is the one the next changeset builds on. The
        /// caller schedules the task and may set its finished action.
        /// </summary>
        private DefaultStreamTask CreateStreamTaskFromPendingConversions(
            global::Rhino.RhinoDoc rhinoDoc,
            IEnumerable<IPendingConversion> pendingConversions,
            CoreFingerprintValidationOptions fingerprintValidationOptions,
            CancellationToken cancellationToken,
            RhinoConversionOptions conversionOptions = null,
            Guid? documentAssetId = null,
            string assetName = null)
        {
            if (conversionOptions?.OwningModel is not null
                && lastOwningModel?.Target is { } publishedModel
                && publishedModel.ObjectId == conversionOptions.DocumentAssetId)
            {
                conversionOptions.RegisterOwningModelAsset(publishedModel);
            }

            lastOwningModel = conversionOptions?.OwningModel ?? lastOwningModel;

            return new DefaultStreamTask(
                streamingState.Project,
                documentAssetId ?? streamingState.GeometryAsset.Id,
                ConversionType.General,
                pendingConversions.ToList(),
                designAppConverter,
                streamingState.StreamProgressReporter,
                transport,
                s3Transport,
                coreOptions,
                streamingState.DocumentId,
                fingerprintValidationOptions,
                new PluginProgressUpdatesNotificationService(notifications, logger),
                finishedAction: null,
                loggerFactory.CreateLogger<DefaultStreamTask>(),
                cancellationToken);
        }
    }
}
