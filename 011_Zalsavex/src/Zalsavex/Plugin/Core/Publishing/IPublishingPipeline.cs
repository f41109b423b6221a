/*
 * Publishes a sequence of change results to one asset, identified by Guid, and asynchronously
 * returns a PublishResult.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Zalsavex.Plugin.Core.Streaming.Results;

namespace Zalsavex.Plugin.Core.Publishing;

internal interface IPublishingPipeline
{
    Task<PublishResult> PublishAsync(
        IEnumerable<ChangeResult> changeResults,
        Guid assetId,
        CancellationToken cancellationToken
    );
}
