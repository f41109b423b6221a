using System.Collections.Generic;
using System.Threading;
using Zalsavex.Api.V1;

namespace Zalsavex.Plugin.Core.Import;

/// <summary>
/// Entities come back in dependency order: each dependency's entities are yielded before the
/// composite's own.
/// </summary>
public interface IModelLoader
{
    /// <summary>
    /// Streams entity DTOs for a single model identified by <paramref name="key"/>.
    /// Pulls from the shared ModelDownloadChannelCache via the model's declared DependentModelKeys;
    /// a model without dependencies is straightforward, while a composite subscribes to each
    /// dependency's channel and yields every dependency's entities first followed by its own.
    ///
    /// Yields local (un-offset) entities. The consumer is responsible for folder-offsetting
    /// before importing into the host document.
    /// </summary>
    IAsyncEnumerable<Entity> Load(ModelKey key, CancellationToken cancellationToken);
}
