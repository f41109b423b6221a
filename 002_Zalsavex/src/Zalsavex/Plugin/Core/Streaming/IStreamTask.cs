/*
 * Describes one streaming job for a project and asset. It holds the pending conversions,
 * conversion type, progress reporter, user settings manager, cancellation token and fingerprint
 * options. It also holds two transports, one of them used for S3 uploads. Start runs the job and
 * returns a PublishResult; FinishedAction is a settable callback that takes one.
 */
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Managers;
using Zalsavex.Plugin.Core.Models.Metadata;
using Zalsavex.Plugin.Core.Progress;
using Almetia.Core.Model;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Transport;
using Zalsavex.Plugin.Core.Streaming.Results;

namespace Zalsavex.Plugin.Core.Streaming
{
    public interface IStreamTask
    {
        /// <summary>
        /// DocumentId is nullable and settable, unlike ProjectId and AssetId, which are read-only.
        /// </summary>
        Guid? DocumentId { get; set; }
        long ProjectId { get; }
        Guid AssetId { get; }

        ConversionType ConversionType { get; }
        IEnumerable<IPendingConversion> PendingConversions { get; }
        IStreamProgressReporter StreamProgressReporter { get; }
        ITransport Transport { get; }

        IS3Transport S3Transport { get; }

        IUserSettingsSyncManager UserSettingsManager { get; }

        CancellationToken CancellationToken { get; }

        bool EnableParallelConversion { get; set; }

        Action<PublishResult> FinishedAction { get; set; }

        /// <summary>
        /// Metadata comes through a function, so each call produces it at that moment rather than
        /// fixing it when the task is created.
        /// </summary>
        Func<PluginMetadata> PluginMetadataFunction { get; }

        FingerprintValidationOptions FingerprintValidationOptions { get; set; }

        Task<PublishResult> Start();
    }
}
