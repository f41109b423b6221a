/*
 * Holds the pending conversion of one Rhino geometry object: the geometry, its parent, display
 * colour and opacity, and an optional name. The two constructors differ only in their fourth
 * argument, so a caller supplies either a Zalsavex id or source properties, and whether ZalsavexId
 * has a value tells which path built the object.
 */
using System;
using Zalsavex.Plugin.Core.Models.Domain;
using Rhino.Geometry;
using System.Drawing;
using static Zalsavex.Plugin.Core.ValidationExtensions;

namespace Zalsavex.Plugin.Rhino.Conversions.Pending
{
    public class RhinoObjectConversion : RhinoConversionBase
    {
        public Guid? ZalsavexId { get; }

        public string Name { get; }

        public GeometryBase Geometry { get; }

        public Guid ParentObjectId { get; }

        /// <summary>
        /// Fixed to true for every object conversion, whereas the asset types take the flag through
        /// their constructors.
        /// </summary>
        public override bool IsDesignAppObject => true;

        public Color BaseColor { get; }

        public double Opacity { get; }

        public RhinoObjectConversion(GeometryBase geometry, Guid parentObjectId, Guid rhinoObjectId, Guid zalsavexObjectId, uint hash, string internalTypeName, Color baseColor, double opacity, DomainChangeType changeType, string name = null)
            : base(rhinoObjectId, hash, internalTypeName, changeType)
        {
            // The non-nullable argument is lifted to Guid?, so after this constructor ZalsavexId
            // always has a value, even when that value is Guid.Empty.
            this.ZalsavexId = zalsavexObjectId;
            this.Geometry = geometry;
            this.ParentObjectId = parentObjectId;
            this.BaseColor = baseColor;
            this.Opacity = opacity;

            this.Name = name;
        }

        /// <summary>
        /// The overload that sets SourceProperties instead, leaving ZalsavexId null.
        /// </summary>
        public RhinoObjectConversion(GeometryBase geometry, Guid parentObjectId, Guid rhinoObjectId, DomainSourceProperties sourceProperties, uint hash, string internalTypeName, Color baseColor, double opacity, DomainChangeType changeType, string name = null)
            : base(rhinoObjectId, hash, internalTypeName, changeType)
        {
            this.SourceProperties = sourceProperties;
            this.Geometry = geometry;
            this.ParentObjectId = parentObjectId;
            this.BaseColor = baseColor;
            this.Opacity = opacity;

            this.Name = name;
        }
    }
}
