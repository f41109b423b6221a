/*
 * Plain mutable holder for values read from an entity's components. It has no logic, so each
 * property keeps its default until set: null for the nullable ones, false for the flags, and
 * Guid.Empty for MemberOfId and PresentedAssetId.
 */
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Data.Tag.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Transport.V2;

public class ParsedComponents
{
    public Guid MemberOfId { get; set; }
    public string? Name { get; set; }
    public Instance? Instance { get; set; }
    public Tag? Tag { get; set; }
    public SourceAsset? SourceAsset { get; set; }
    public Isometry? Isometry { get; set; }
    public Dictionary<string, string>? Properties { get; set; }
    public bool IsAsset { get; set; }
    public Representation? Representation { get; set; }
    public bool IsHidden { get; set; }
    public bool HasMesh { get; set; }
    public bool HasMeshGeometry { get; set; }
    public bool HasProjectedGeometry { get; set; }
    public bool HasCurve2 { get; set; }
    public bool HasGeometry2d { get; set; }
    public bool HasLevel { get; set; }
    public bool HasSheet { get; set; }
    public bool HasDrawingContent { get; set; }
    public Guid PresentedAssetId { get; set; }
    /// <summary>
    /// These are nullable, so null separates an unset elevation or extent from a real 0; the values
    /// are in meters.
    /// </summary>
    public double? RelativeElevationMeters { get; set; }
    public double? LevelExtentWidthMeters { get; set; }
    public double? LevelExtentDepthMeters { get; set; }
    public double? LevelExtentCenterXMeters { get; set; }
    public double? LevelExtentCenterYMeters { get; set; }
    public DomainExternalProperties? ExternalProperties { get; set; }
    public DomainModelUnitSettings? ModelUnitSettings { get; set; }
    public double? AngleToTrueNorth { get; set; }
}
