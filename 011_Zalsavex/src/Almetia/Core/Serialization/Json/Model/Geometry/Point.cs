using System;
using System.Collections.Generic;
using Almetia.Core.Serialization.Json.Model.External;

namespace Almetia.Core.Serialization.Json.Model.Geometry;

/// <summary>
/// Point ALMETIA object.
/// </summary>
public sealed class Point :
    IAlmetiaObject
{
    /// <summary>
    /// Gets or sets the almetia object identifier.
    /// </summary>
    public Guid? AlmetiaObjectId { get; set; }

    /// <summary>
    /// Gets the type of the almetia object.
    /// </summary>
    public uint AlmetiaObjectType => 1001;

    /// <summary>
    /// Gets or sets the state of the object.
    /// </summary>
    public int? ObjectState { get; set; }

    /// <summary>
    /// Gets or sets the external identifier.
    /// </summary>
    public string? ExternalId { get; set; }

    /// <summary>
    /// Gets or sets the type of the external identifier.
    /// </summary>
    public uint? ExternalIdType { get; set; }

    /// <summary>
    /// Gets or sets the x.
    /// </summary>
    public double X { get; set; }

    /// <summary>
    /// Gets or sets the y.
    /// </summary>
    public double Y { get; set; }

    /// <summary>
    /// Gets or sets the z.
    /// </summary>
    public double Z { get; set; }

    /// <summary>
    /// Gets or sets the unit.
    /// </summary>
    public byte Unit { get; set; }

    /// <summary>
    /// Gets or sets the parent object identifier.
    /// </summary>
    public Guid? ParentObjectId { get; set; }

    /// <summary>
    /// Gets or sets the child order.
    /// </summary>
    public double? ChildOrder { get; set; }

    /// <summary>
    /// Gets or sets the properties.
    /// </summary>
    public Dictionary<string, string>? Properties { get; set; }

    /// <summary>
    /// Gets or sets the transformation matrix.
    /// </summary>
    public List<double>? TransformationMatrix { get; set; }

    /// <summary>
    /// Gets or sets the object author.
    /// </summary>
    public string? Author { get; set; }

    /// <summary>
    /// Gets or sets the name of the user who created this ALMETIA Object.
    /// </summary>
    public string? CreatedBy { get; set; }

    /// <summary>
    /// Gets or sets the modified by.
    /// </summary>
    public string? ModifiedBy { get; set; }

    /// <summary>
    /// Gets or sets the object identifier of the user that created this object.
    /// </summary>
    public Guid? CreatedByUuid { get; set; }

    /// <summary>
    /// Gets or sets the modified by unique identifier.
    /// </summary>
    public Guid? ModifiedByUuid { get; set; }

    /// <summary>
    /// Gets or sets the created timestamp.
    /// </summary>
    public DateTime? CreatedTimestamp { get; set; }

    /// <summary>
    /// Gets or sets the modified timestamp.
    /// </summary>
    public DateTime? ModifiedTimestamp { get; set; }

    /// <summary>
    /// Gets or sets the external properties.
    /// </summary>
    public ExternalProperties? ExternalProperties { get; set; }

    /// <summary>
    /// Gets or sets the source properties.
    /// </summary>
    public SourceProperties? SourceProperties { get; set; }
}
