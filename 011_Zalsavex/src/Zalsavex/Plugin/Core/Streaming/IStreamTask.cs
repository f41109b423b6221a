using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Progress;
using Zalsavex.Plugin.Core.Streaming.Results;
using Zalsavex.Plugin.Core.Transport;

namespace Zalsavex.Plugin.Core.Streaming;

public interface IStreamTask
{
    /// <summary>
    /// Settable and nullable, since a task may exist before it is tied to a document.
    /// </summary>
    Guid? DocumentId { get; set; }

    DomainProject Project { get; }

    /// <summary>
    /// Carried beside Project as a plain numeric key.
    /// </summary>
    long ProjectId { get; }

    Guid AssetId { get; }

    ConversionType ConversionType { get; }

    IEnumerable<IPendingConversion> PendingConversions { get; }

    IStreamProgressReporter StreamProgressReporter { get; }

    ITransport Transport { get; }

    IS3Transport S3Transport { get; }

    CancellationToken CancellationToken { get; }

    /// <summary>
    /// Gets or sets a value indicating whether to enable parallel processing for creating/updating the objects.
    /// </summary>
    bool EnableParallelConversion { get; set; }

    /// <summary>
    /// Gets or sets the action to perform after the streaming is finished on a conversion thread.
    /// </summary>
    Action<PublishResult> FinishedAction { get; set; }

    FingerprintValidationOptions FingerprintValidationOptions { get; set; }

    /// <summary>
    /// The returned task completes with the same PublishResult that is handed to FinishedAction.
    /// </summary>
    Task<PublishResult> Start();
}
