using System;
using System.Collections.Generic;

namespace Almetia.Core.Serialization.Json.Model.Assets;

/// <summary>
/// Lists are nullable; null and empty may both mean no related instances or boards.
/// </summary>
public sealed class AssetRelations
{
    /// <summary>
    /// Gets or sets the asset identifier.
    /// </summary>
    public Guid AssetId { get; set; }

    /// <summary>
    /// Gets the instance identifiers.
    /// </summary>
    public List<Guid>? InstanceIds { get; set; }

    /// <summary>
    /// Gets or sets the board identifiers.
    /// </summary>
    public List<Guid>? BoardIds { get; set; }
}
