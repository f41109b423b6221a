#nullable enable
using System;
using Zalsavex.Plugin.Core;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Revit.Extracting.Model;

/// <summary>
/// Adapts a stored Zalsavex domain object to the common report shape used for tracked Revit objects.
/// </summary>
/// <param name="wrappedObject">The stored domain object to report as a tracked item.</param>
public sealed class ZalsavexDataNode(DomainObject wrappedObject) : IDataNode
{
    /// <summary>
    /// The stored object's last known version, or <see cref="Guid.Empty"/> when unavailable.
    /// </summary>
    public Guid VersionGuid => DomainObject?.ExternalProperties?.RevitObjectBase?.Version ?? Guid.Empty;

    /// <summary>
    /// Construction rejects a null wrapped object, but the settable property can later be set to
    /// null; the members below tolerate that by returning Guid.Empty or null.
    /// </summary>
    public DomainObject DomainObject { get; set; } = wrappedObject.ThrowIfNull(nameof(wrappedObject));

    /// <summary>
    /// The Zalsavex identity of the stored object.
    /// </summary>
    public Guid? ZalsavexObjectId => DomainObject?.ObjectId;

    /// <summary>
    /// Stored metadata does not preserve whether a tracked Revit object was cropped.
    /// </summary>
    public bool? IsCropped => null;
}
