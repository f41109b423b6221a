using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Zalsavex.Plugin.Core.Import;

/// <summary>
/// Bridge to the host design app's open document. GetDocumentId keys stream configs and import
/// state for that document.
/// </summary>
public interface IDesignAppBridge
{
    Guid GetDocumentId();

    /// <summary>Enumerates the active document's model entities and folds them into a list of cross-host references.</summary>
    IEnumerable<DesignAppEntityReference> GetEntities();

    /// <summary>
    /// Imports multiple entities as a single atomic operation. All entities are placed in ONE model collection
    /// inside ONE file attachment - a batch is inseparable, exactly like folders. The result list is positionally
    /// aligned with <paramref name="requests"/>; each reference is tagged to its request's rootGuid.
    ///
    /// Progress updates and cancellation are not supported in SDK 2025/2026 and will be added when the plugin
    /// upgrades to 2027+. The <see cref="CancellationToken"/> parameter is preserved for that future use.
    ///
    /// On any failure to read, place, or position an entity, throws <see cref="EntityImportException"/> carrying
    /// the offending rootGuid. No document mutation occurs if validation fails before placement; if placement
    /// fails partway through, the caller is responsible for rollback via <see cref="InsertedReference"/>'s
    /// InsertionId/ModelCollectionId.
    /// </summary>
    Task<IReadOnlyList<DesignAppEntityReference>> ImportEntities(IReadOnlyList<EntityImportRequest> requests, CancellationToken cancellationToken);
}
