/*
 * Looks up, once, the integer tags that identify protobuf component and relationship types on the
 * V2 transport, by passing each generated message's Descriptor to GrpcComponentTypeTagHelper.
 * Component types go through GetComponentTypeTag. Five relationship types go through
 * GetRelationshipTypeTag: Member, Instance, SourceAsset, PlanarReference and Presents. Everything
 * is exposed as plain ints rather than descriptors. The static initializer computes every value on
 * first use of the class, in the order the fields appear. One raw protobuf field number is also
 * resolved here so it can be used in data paths.
 */
using Google.Protobuf.Reflection;
using Zalsavex.Plugin.Core.Transport.V2.Converters;

// ReSharper disable InconsistentNaming

namespace Zalsavex.Plugin.Core.Transport.V2
{
    /// <summary>
    /// Every member is static readonly, so if any helper call or descriptor lookup throws during
    /// initialization, the first touch of the class raises a TypeInitializationException. The type
    /// then stays unusable for the rest of the process.
    /// </summary>
    public static class ComponentTypeTags
    {
        /// <summary>
        /// The tag is derived from the generated message's Descriptor, not written as a literal, so
        /// it follows the compiled protobuf type; the int is whatever the helper computes for that
        /// descriptor.
        /// </summary>
        public static readonly int DefaultName = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Core.V1.DefaultName.Descriptor);

        public static readonly int AssignedName = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Core.V1.AssignedName.Descriptor);

        public static readonly int Isometry = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Core.V1.Isometry.Descriptor);

        public static readonly int Placement2d = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Core.V1.Placement2d.Descriptor);

        public static readonly int Asset = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Core.V1.Asset.Descriptor);

        public static readonly int Hidden = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Core.V1.Hidden.Descriptor);

        /// <summary>
        /// Member is the first entry resolved with the relationship variant of the helper; the
        /// entries above it all use the component variant.
        /// </summary>
        public static readonly int Member = GrpcComponentTypeTagHelper.GetRelationshipTypeTag(
            Zalsavex.Data.Core.V1.Member.Descriptor);

        public static readonly int Instance = GrpcComponentTypeTagHelper.GetRelationshipTypeTag(
            Zalsavex.Data.Core.V1.Instance.Descriptor);

        /// <summary>
        /// SourceAsset comes from the Model namespace yet is resolved as a relationship, so the
        /// choice of helper is made per entry and not per namespace.
        /// </summary>
        public static readonly int SourceAsset = GrpcComponentTypeTagHelper.GetRelationshipTypeTag(
            Zalsavex.Data.Model.V1.SourceAsset.Descriptor);

        public static readonly int ForeignProperties = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Core.V1.ForeignProperties.Descriptor);

        public static readonly int Mesh = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Core.V1.Mesh.Descriptor);

        public static readonly int ThumbnailRepresentation = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Core.V1.ThumbnailRepresentation.Descriptor);

        public static readonly int Representation = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Core.V1.Representation.Descriptor);

        public static readonly int Color = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Style.V1.Color.Descriptor);

        public static readonly int Opacity = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Style.V1.Opacity.Descriptor);

        public static readonly int ProjectedGeometry = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.View.V1.ProjectedGeometry.Descriptor);

        public static readonly int Curve2 = GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.Curve2.Descriptor);

        public static readonly int Level = GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.Level.Descriptor);

        public static readonly int Room = GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Spatial.V1.Room.Descriptor);

        public static readonly int SpatialBoundary2D = GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Spatial.V1.SpatialBoundary2D.Descriptor);

        /// <summary>
        /// RelativeElevation has both a component tag here and a field number just below, which
        /// together can address one field, e.g.
        /// DataReferenceFactory.ThisEntityField(RelativeElevation, RelativeElevationField).
        /// </summary>
        public static readonly int RelativeElevation =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.RelativeElevation.Descriptor);

        /// <summary>
        /// Unlike the tags, this is a raw protobuf field number, cast to uint to match the field
        /// numbers DataReferenceFactory takes. It is looked up by the proto field name "elevation".
        /// FindFieldByName returns null for an unknown name, so if that field is renamed in the
        /// schema, this line throws a NullReferenceException during type initialization.
        /// </summary>
        public static readonly uint RelativeElevationField = (uint)Zalsavex.Data.Model.V1.RelativeElevation
            .Descriptor
            .FindFieldByName("elevation")
            .FieldNumber;

        public static readonly int LevelExtent = GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.LevelExtent.Descriptor);

        public static readonly int DefaultWorkplane =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.DefaultWorkplane.Descriptor);

        /// <summary>
        /// PlanarReference is a Model type resolved as a relationship, like SourceAsset, while its
        /// Model neighbours are component tags.
        /// </summary>
        public static readonly int PlanarReference =
            GrpcComponentTypeTagHelper.GetRelationshipTypeTag(Zalsavex.Data.Model.V1.PlanarReference.Descriptor);

        public static readonly int CoordinateSystem3 =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.CoordinateSystem3.Descriptor);

        public static readonly int ParameterBindingsBehavior =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.ParameterBindingsBehavior.Descriptor);

        public static readonly int HostedBehavior =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.HostedBehavior.Descriptor);

        public static readonly int JoinBehavior =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.JoinBehavior.Descriptor);

        public static readonly int ParameterDeclarations =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.ParameterDeclarations.Descriptor);

        public static readonly int ResolvedParameters = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Model.V1.ResolvedParameters.Descriptor);

        public static readonly int ReferenceGeometry = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Model.V1.ReferenceGeometry.Descriptor);

        public static readonly int PluginTopLevelAsset = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.External.V1.PluginTopLevelAsset.Descriptor);

        public static readonly int RevitObjectBase = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.External.V1.RevitObjectBase.Descriptor);

        public static readonly int RevitSymbolMetadata = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.External.V1.RevitSymbolMetadata.Descriptor);

        public static readonly int RevitCategoryValue = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.External.V1.RevitCategoryValue.Descriptor);

        public static readonly int IfcValue = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.External.V1.IfcValue.Descriptor);

        public static readonly int RevitFamilyType = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.External.V1.RevitFamilyType.Descriptor);

        public static readonly int RhinoObjectBase = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.External.V1.RhinoObjectBase.Descriptor);

        public static readonly int RevitViewMetadata = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.External.V1.RevitViewMetadata.Descriptor);

        public static readonly int ModelUnitSettings = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Model.V1.ModelUnitSettings.Descriptor);

        public static readonly int ModelOrientation = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Valneren.Georef.V1.ModelOrientation.Descriptor);

        public static readonly int Geometry2d = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Model.V1.Geometry2d.Descriptor);

        public static readonly int SweepWidthHeightAlongCurveBehavior = GrpcComponentTypeTagHelper.GetComponentTypeTag(
            Zalsavex.Data.Model.V1.SweepWidthHeightAlongCurveBehavior.Descriptor);

        public static readonly int TessellateShapeBehavior =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.TessellateShapeBehavior.Descriptor);

        public static readonly int ExtrudeBoundaryProfileBehavior =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.ExtrudeBoundaryProfileBehavior
                .Descriptor);

        public static readonly int ReferenceGeometryParameterMapDefinition =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.ReferenceGeometryParameterMapDefinition
                .Descriptor);

        public static readonly int Shape = GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.Shape.Descriptor);

        public static readonly int ComposeParametricWallSweepInputsBehavior =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.ComposeParametricWallSweepInputsBehavior
                .Descriptor);

        public static readonly int ResolvedWallSweepInputs =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.ResolvedWallSweepInputs.Descriptor);

        public static readonly int ReferenceGeometryDefinition =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.ReferenceGeometryDefinition.Descriptor);

        public static readonly int CutGeometryBehavior =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Model.V1.CutGeometryBehavior.Descriptor);

        /// <summary>
        /// Presents is the only Core type after Member and Instance that is resolved as a
        /// relationship.
        /// </summary>
        public static readonly int Presents =
            GrpcComponentTypeTagHelper.GetRelationshipTypeTag(Zalsavex.Data.Core.V1.Presents.Descriptor);

        public static readonly int Sheet = GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.View.V1.Sheet.Descriptor);

        public static readonly int SheetNumber =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.View.V1.SheetNumber.Descriptor);

        public static readonly int DrawingContent =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.View.V1.DrawingContent.Descriptor);

        public static readonly int DrawLayer =
            GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.View.V1.DrawLayer.Descriptor);

        public static readonly int Tag = GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Tag.V1.Tag.Descriptor);
        public static readonly int TagType = GrpcComponentTypeTagHelper.GetComponentTypeTag(Zalsavex.Data.Tag.V1.TagType.Descriptor);

        /// <summary>
        /// This array holds ten tags from both helpers: Member and Instance are relationship tags,
        /// and the other eight are component tags. C# runs static field initializers from top to
        /// bottom. The array must therefore stay below every field it lists; if it were moved to
        /// the top, all ten entries would read the default value 0 instead of the real tags.
        /// </summary>
        public static readonly int[] RelationshipComponentTags =
        {
            Asset,
            Member,
            Instance,
            PluginTopLevelAsset,
            RevitObjectBase,
            RevitSymbolMetadata,
            RhinoObjectBase,
            Curve2,
            Geometry2d,
            Level,
        };
    }
}
