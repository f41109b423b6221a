using System;
using System.Collections.Generic;
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.Model.External;

namespace Almetia.Core.Serialization.Json.Model.Assets;

/// <summary>
/// Sheet ALMETIA object.
/// </summary>
public class Sheet :
    IContainer,
    IAlmetiaObject,
    IRepresentable,
    IArtifactable,
    IDisplayable,
    IDetailLevels
{
    /// <summary>
    /// Gets the type of the almetia object.
    /// </summary>
    public uint AlmetiaObjectType => 15;

    /// <summary>
    /// Gets or sets the almetia object identifier.
    /// </summary>
    public Guid? AlmetiaObjectId { get; set; }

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
    /// Gets or sets the almetia objects.
    /// </summary>
    public List<IAlmetiaObject>? AlmetiaObjects { get; set; }

    /// <summary>
    /// Gets or sets the contained instance asset identifiers.
    /// </summary>
    public List<Guid>? ContainedInstanceAssetIds { get; set; }

    /// <summary>
    /// Gets or sets the type of the image.
    /// </summary>
    public ushort? ImageType { get; set; }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    public string Name { get; set; }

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
    /// Gets or sets the bounding box.
    /// </summary>
    public Artifact? BoundingBox { get; set; }

    /// <summary>
    /// Gets or sets the representations.
    /// </summary>
    public List<Representation>? Representations { get; set; }

    /// <summary>
    /// Gets or sets the thumbnail.
    /// </summary>
    public Representation? Thumbnail { get; set; }

    /// <summary>
    /// Gets or sets the detail levels.
    /// </summary>
    public Representation? DetailLevels { get; set; }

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

    /// <summary>
    /// Gets or sets the height.
    /// </summary>
    public double? Height { get; set; }

    /// <summary>
    /// Gets or sets the width.
    /// </summary>
    public double? Width { get; set; }
}
