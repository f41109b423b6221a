/*
 * Holds values extracted from an entity's components as a flat set of settable properties, with no
 * behaviour of its own.
 */
using System;
using System.Collections.Generic;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.Tag.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Models.Domain;

namespace Zalsavex.Plugin.Core.Transport.V2
{
    /// <summary>
    /// No constructor or initial values are set. Reference-typed members such as Properties start
    /// as null, Guid members start as Guid.Empty and booleans start as false. An unset value
    /// therefore looks the same as an explicitly empty one.
    /// </summary>
    public class ParsedComponents
    {
        public Guid MemberOfId { get; set; }
        public string Name { get; set; }
        public Instance Instance { get; set; }
        public Tag Tag { get; set; }
        public SourceAsset SourceAsset { get; set; }
        public Isometry Isometry { get; set; }
        public Dictionary<string, string> Properties { get; set; }
        public bool IsAsset { get; set; }
        public Representation Representation { get; set; }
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
        /// These doubles are nullable so that a missing value stays null instead of reading as 0.0,
        /// which could not be told apart from a real zero.
        /// </summary>
        public double? RelativeElevationMeters { get; set; }
        public double? LevelExtentWidthMeters { get; set; }
        public double? LevelExtentDepthMeters { get; set; }
        public double? LevelExtentCenterXMeters { get; set; }
        public double? LevelExtentCenterYMeters { get; set; }
        public DomainExternalProperties ExternalProperties { get; set; }
        public DomainModelUnitSettings ModelUnitSettings { get; set; }
        public double? AngleToTrueNorth { get; set; }
    }
}
