/*
 * Turns a DomainSheet into the protobuf entities that publish it, and into deletion entities that
 * remove it. ToEntities builds a fixed trio in order: the sheet's image (through
 * DomainStaticAssetToEntityConverter), the sheet itself, and a drawing-content entity that is a
 * member of the sheet and presents the image. A fourth title-block entity follows only when the
 * sheet and a configured standard library model allow it. That entity instances a library type and
 * binds its four border lines to the sheet's size. Every entity id is the big-endian byte form of
 * one of the sheet's Guids, so the same sheet always maps to the same entity ids.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.Core.V1;
using Zalsavex.Data.View.V1;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

public static class DomainSheetToEntityConverter
{
    public static List<Entity> ToEntities(
        DomainSheet? sheet,
        Guid modelAssetId,
        StandardLibraryModel? library = null)
    {
        // A null sheet yields an empty list rather than an error, unlike ToDeletedEntities, which
        // rejects null.
        if (sheet is null)
        {
            return new List<Entity>();
        }

        // Both ids are checked before anything is built because each becomes an entity id and the
        // drawing content's Presents relationship points at the image id; ObjectId is not checked
        // here.
        sheet.ImageId.ThrowIfEmpty(nameof(sheet.ImageId));
        sheet.DrawingContentId.ThrowIfEmpty(nameof(sheet.DrawingContentId));
        // The order is image, sheet, drawing content. The optional title block is always appended
        // after them.
        var entities = new List<Entity>
        {
            DomainStaticAssetToEntityConverter.ToImageEntity(sheet, sheet.ImageId, modelAssetId),
            CreateSheetEntity(sheet, modelAssetId),
            CreateDrawingContentEntity(sheet, modelAssetId),
        };

        var titleBlockEntity = CreateTitleBlockEntity(sheet, library);
        if (titleBlockEntity is not null)
        {
            entities.Add(titleBlockEntity);
        }

        return entities;
    }

    /// <summary>
    /// Emits one deletion per non-empty id in the order drawing content, title block, sheet object,
    /// image. Empty ids are skipped, so a sheet with no title block yields three entries.
    /// </summary>
    public static List<Entity> ToDeletedEntities(DomainSheet? sheet)
    {
        sheet.ThrowIfNull(nameof(sheet));
        var entities = new List<Entity>();
        if (sheet.DrawingContentId != Guid.Empty)
        {
            entities.Add(CreateDeletedEntity(sheet.DrawingContentId));
        }

        if (sheet.TitleBlockId != Guid.Empty)
        {
            entities.Add(CreateDeletedEntity(sheet.TitleBlockId));
        }

        if (sheet.ObjectId != Guid.Empty)
        {
            entities.Add(CreateDeletedEntity(sheet.ObjectId));
        }

        if (sheet.ImageId != Guid.Empty)
        {
            entities.Add(CreateDeletedEntity(sheet.ImageId));
        }

        return entities;
    }

    private static Entity CreateSheetEntity(DomainSheet sheet, Guid modelAssetId)
    {
        // The name falls back from SheetName to Name to the localized Untitled text. For example,
        // SheetName "  " with Name " A-101 " gives "A-101", because only the chosen value is
        // trimmed.
        var sheetName = string.IsNullOrWhiteSpace(sheet.SheetName) ? sheet.Name : sheet.SheetName;
        var name = string.IsNullOrWhiteSpace(sheetName) ? UIStrings.Untitled : sheetName.Trim();
        var components = new List<Component>
        {
            new()
            {
                // The Sheet and Asset components are bare type tags with no payload.
                TypeTag = ComponentTypeTags.Sheet,
            },
            new()
            {
                TypeTag = ComponentTypeTags.Asset,
            },
            new()
            {
                TypeTag = ComponentTypeTags.AssignedName,
                Value = new AssignedName
                {
                    Name = name,
                }.ToByteString(),
            },
            new()
            {
                TypeTag = ComponentTypeTags.Member,
                Value = GrpcRelationshipFactory
                    .CreateMember((sheet.ParentObjectId ?? modelAssetId).ToZalsavex2InstanceParentObjectId(modelAssetId))
                    .ToByteString(),
            },
        };

        // A null or blank sheet number adds no SheetNumber component at all rather than an empty
        // one.
        var sheetNumber = sheet.SheetNumber?.Trim();
        if (!string.IsNullOrEmpty(sheetNumber))
        {
            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.SheetNumber,
                Value = new SheetNumber
                {
                    Number = sheetNumber,
                }.ToByteString(),
            });
        }

        // Components contributed by the domain object itself are appended after the ones built
        // above.
        sheet.ToComponents(components);
        return new Entity
        {
            EntityId = ByteString.CopyFrom(sheet.ObjectId.ToBigEndianBytes()),
            Components = { components },
        };
    }

    private static Entity CreateDrawingContentEntity(DomainSheet sheet, Guid modelAssetId)
    {
        // Missing dimensions count as zero only for the centring translation below; the placement
        // factory still receives the original nullable values.
        var width = sheet.Width ?? 0.0;
        var height = sheet.Height ?? 0.0;
        var components = new List<Component>
        {
            new()
            {
                // The drawing content is a member of the sheet (its ObjectId), presents the image
                // by ImageId and is drawn on the image layer.
                TypeTag = ComponentTypeTags.DrawingContent,
            },
            new()
            {
                TypeTag = ComponentTypeTags.Presents,
                Value = GrpcRelationshipFactory.CreatePresents(sheet.ImageId).ToByteString(),
            },
            new()
            {
                TypeTag = ComponentTypeTags.Member,
                Value = GrpcRelationshipFactory.CreateMember(
                    sheet.ObjectId.ToZalsavex2InstanceParentObjectId(modelAssetId)).ToByteString(),
            },
            new()
            {
                TypeTag = ComponentTypeTags.DrawLayer,
                Value = new DrawLayer
                {
                    Layer = DrawLayer.Types.Layer.Image,
                }.ToByteString(),
            },
            new()
            {
                TypeTag = ComponentTypeTags.Isometry,
                Value = new Isometry
                {
                    Translation = new Zalsavex.Data.Geometry.V1.Vector3
                    {
                        X = width * 0.5,
                        Y = height * 0.5,
                    },
                }.ToByteString(),
            },
            new()
            {
                TypeTag = ComponentTypeTags.IfcValue,
                Value = new Zalsavex.Data.External.V1.IfcValue
                {
                    Value = Zalsavex.Data.External.V1.Ifc.Annotation,
                }.ToByteString(),
            },
            new()
            {
                TypeTag = ComponentTypeTags.RevitCategoryValue,
                Value = new Zalsavex.Data.External.V1.RevitCategoryValue
                {
                    Value = DomainRevitCategoryToZalsavexMapper.ToZalsavex(DomainRevitCategory.Sheets),
                }.ToByteString(),
            },
        };
        // The Placement2d component is added only when the factory returns a value for these
        // dimensions.
        var placement2d = GrpcComponentFactory.CreatePlacement2d(sheet.Width, sheet.Height);
        if (placement2d is not null)
        {
            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.Placement2d,
                Value = placement2d.ToByteString(),
            });
        }

        return new Entity
        {
            EntityId = ByteString.CopyFrom(sheet.DrawingContentId.ToBigEndianBytes()),
            Components = { components },
        };
    }

    /// <summary>
    /// Returns null unless both title-block ids are set, the library is present and configured, and
    /// both title-block dimensions are present and greater than zero. A width of 0 or a missing
    /// height therefore means the sheet is published without a title block.
    /// </summary>
    private static Entity? CreateTitleBlockEntity(DomainSheet sheet, StandardLibraryModel? library)
    {
        if (sheet.TitleBlockId == Guid.Empty
            || sheet.TitleBlockTypeId == Guid.Empty
            || library is null
            || !library.Value.IsConfigured
            || sheet.TitleBlockWidthMeters is not { } width || width <= 0
            || sheet.TitleBlockHeightMeters is not { } height || height <= 0)
        {
            return null;
        }

        var libraryModel = library.Value;
        var components = new List<Component>
        {
            new()
            {
                // The instance points at the title-block type inside the library model, not inside
                // the model being published.
                TypeTag = ComponentTypeTags.Instance,
                Value = CreateTitleBlockInstance(sheet.TitleBlockTypeId, libraryModel).ToByteString(),
            },
            new()
            {
                TypeTag = ComponentTypeTags.Member,
                Value = GrpcRelationshipFactory.CreateMember(sheet.ObjectId).ToByteString(),
            },
            new()
            {
                TypeTag = ComponentTypeTags.Tag,
                Value = new Zalsavex.Data.Tag.V1.Tag
                {
                    Category = Zalsavex.Data.Tag.V1.TagCategory.TitleBlock,
                }.ToByteString(),
            },
            new()
            {
                TypeTag = ComponentTypeTags.ParameterBindingsBehavior,
                Value = CreateTitleBlockBindings(sheet.TitleBlockTypeId, width, height, libraryModel).ToByteString(),
            },
            new()
            {
                TypeTag = ComponentTypeTags.Isometry,
                Value = GrpcComponentFactory.CreateIsometry(null).ToByteString(),
            },
        };

        return new Entity
        {
            EntityId = ByteString.CopyFrom(sheet.TitleBlockId.ToBigEndianBytes()),
            Components = { components },
        };
    }

    private static Zalsavex.Data.Core.V1.Instance CreateTitleBlockInstance(
        Guid typeId,
        StandardLibraryModel library)
        => new()
        {
            Entity = new Zalsavex.Extension.V1.EntityReference
            {
                EntityId = ByteString.CopyFrom(typeId.ToBigEndianBytes()),
            },
            Model = CreateLibraryModelReference(library),
        };

    /// <summary>
    /// Parameter declarations are read from the type's ParameterDeclarations component in the
    /// library model, while resolved values live on this entity's own ResolvedParameters component.
    /// The four border bindings trace the rectangle counter-clockwise. For width 0.42 and height
    /// 0.297: bottom runs from (0,0) along +X for 0.42; right from (0.42,0) along +Y for 0.297; top
    /// from (0.42,0.297) along −X for 0.42; left from (0,0.297) along −Y for 0.297.
    /// </summary>
    private static Zalsavex.Data.Model.V1.ParameterBindingsBehavior CreateTitleBlockBindings(
        Guid typeId,
        double width,
        double height,
        StandardLibraryModel library)
        => new()
        {
            Declarations = new Zalsavex.Extension.V1.DataReference
            {
                EntityId = ByteString.CopyFrom(typeId.ToBigEndianBytes()),
                ComponentId = ComponentTypeTags.ParameterDeclarations,
                Model = CreateLibraryModelReference(library),
            },
            Resolved = new Zalsavex.Extension.V1.DataReference
            {
                ThisEntity = new Google.Protobuf.WellKnownTypes.Empty(),
                ComponentId = ComponentTypeTags.ResolvedParameters,
            },
            Bindings =
            {
                ["line_border_bottom"] = Literal(Line(0, 0, 1, 0, width)),
                ["line_border_right"] = Literal(Line(width, 0, 0, 1, height)),
                ["line_border_top"] = Literal(Line(width, height, -1, 0, width)),
                ["line_border_left"] = Literal(Line(0, height, 0, -1, height)),
            },
        };

    /// <summary>
    /// Wraps the curve in a protobuf Any so it can sit in the binding's generic value slot.
    /// </summary>
    private static Zalsavex.Data.Model.V1.ParameterBinding Literal(Zalsavex.Data.Geometry.V1.Curve2 curve)
        => new()
        {
            Value = Google.Protobuf.WellKnownTypes.Any.Pack(curve),
        };

    /// <summary>
    /// Builds a parametric line whose parameter runs from 0 to length along Dir. Callers pass only
    /// axis-aligned unit directions, so Dir is already unit length and the domain end equals the
    /// segment length.
    /// </summary>
    private static Zalsavex.Data.Geometry.V1.Curve2 Line(
        double originX,
        double originY,
        double directionX,
        double directionY,
        double length)
        => new()
        {
            Line = new Zalsavex.Data.Geometry.V1.Line2
            {
                Origin = new Zalsavex.Data.Geometry.V1.Point2
                {
                    X = originX,
                    Y = originY,
                },
                Dir = new Zalsavex.Data.Geometry.V1.UnitVector2
                {
                    X = directionX,
                    Y = directionY,
                },
                Domain = new Zalsavex.Data.Geometry.V1.Domain
                {
                    Start = 0,
                    End = length,
                },
            },
        };

    /// <summary>
    /// Pins the reference to the library's model id and its specific version.
    /// </summary>
    private static Zalsavex.Extension.V1.ModelReference CreateLibraryModelReference(
        StandardLibraryModel library)
        => new()
        {
            ModelId = ByteString.CopyFrom(library.ModelId.ToBigEndianBytes()),
            ModelVersion = library.ModelVersion,
        };

    /// <summary>
    /// A deletion entity carries only the id and the Deleted marker, with no components.
    /// </summary>
    private static Entity CreateDeletedEntity(Guid entityId)
        => new()
        {
            EntityId = ByteString.CopyFrom(entityId.ToBigEndianBytes()),
            Deleted = new Google.Protobuf.WellKnownTypes.Empty(),
        };
}
