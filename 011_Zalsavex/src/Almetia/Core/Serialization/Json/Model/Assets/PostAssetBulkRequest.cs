using System;

namespace Almetia.Core.Serialization.Json.Model.Assets;

/// <summary>
/// Assets is typed as the interface, so each element's concrete type decides which properties are
/// written.
/// </summary>
public sealed class PostAssetBulkRequest
{
    /// <summary>
    /// Gets or sets the assets.
    /// </summary>
    public IAlmetiaObject[] Assets { get; set; }

    /// <summary>
    /// Gets or sets the changeset identifier.
    /// </summary>
    public Guid? ChangesetId { get; set; }
}
