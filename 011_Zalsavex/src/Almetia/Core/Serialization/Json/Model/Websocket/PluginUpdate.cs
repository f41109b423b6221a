/*
 * Progress report carrying a changeset id, total and completed object counts, the top-level
 * object's id and type, and a state string.
 */
using System;

namespace Almetia.Core.Serialization.Json.Model.Websocket;

public sealed class PluginUpdate
{
    public Guid ChangesetId { get; set; }
    public int TotalObjectCount { get; set; }
    public int CompletedObjectCount { get; set; }
    public Guid TopLevelObjectId { get; set; }
    public int TopLevelObjectType { get; set; }
    public string State { get; set; }
}
