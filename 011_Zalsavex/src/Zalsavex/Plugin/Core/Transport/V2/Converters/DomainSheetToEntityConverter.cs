/*
 * Builds the protobuf entities that describe a drawing sheet, as well as the deletion markers used
 * when a sheet is removed. A sheet becomes an image entity, a sheet entity, a drawing-content
 * entity and, when a configured standard library and title block data are available, a title-block
 * entity. Relationships are expressed as components: the drawing content is a member of the sheet
 * and presents the image, the title block is a member of the sheet, and the sheet is a member of
 * its parent or of the model asset. Every entity id is a Guid converted to big-endian bytes.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Google.Protobuf.WellKnownTypes;
using Zalsavex.Api.V1;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
    /// <summary>
    /// Stateless; every method builds fresh protobuf messages from the sheet and ids it is given.
    /// </summary>
    public static class DomainSheetToEntityConverter
    {
        public static List<Entity> ToEntities(DomainSheet sheet, Guid modelAssetId, StandardLibraryModel? library = null)
        {
            // A null sheet yields an empty list here, while ToDeletedEntities rejects null
            // instead.
            if (sheet == null)
                return new List<Entity>();

            // Image and drawing-content ids are checked before any entity is built, because both
            // entities below are keyed by these ids.
            sheet.ImageId.ThrowIfEmpty(nameof(sheet.ImageId));
            sheet.DrawingContentId.ThrowIfEmpty(nameof(sheet.DrawingContentId));

            // The list order is image, then sheet, then drawing content; the optional title block
            // is appended last.
            var entities = new List<Entity>                
            {
                DomainStaticAssetToEntityConverter.ToImageEntity(sheet, sheet.ImageId, modelAssetId),
                CreateSheetEntity(sheet, modelAssetId),
                CreateDrawingContentEntity(sheet, modelAssetId)
            };

            // Returns null when any title-block prerequisite is missing, in which case the sheet
            // is emitted without one.
            var titleBlock = CreateTitleBlockEntity(sheet, library);
            if (titleBlock != null)
            {
                entities.Add(titleBlock);
            }

            return entities;
        }

        public static List<Entity> ToDeletedEntities(DomainSheet sheet)
        {
            sheet.ThrowIfNull(nameof(sheet));

            var deleted = new List<Entity>();

            // Only non-empty ids get a deletion marker, so a sheet that never had a title block
            // emits no marker for it. Markers are ordered drawing content, title block, sheet,
            // image.
            if (sheet.DrawingContentId != Guid.Empty)
                deleted.Add(CreateDeletedEntity(sheet.DrawingContentId));
            if (sheet.TitleBlockId != Guid.Empty)
                deleted.Add(CreateDeletedEntity(sheet.TitleBlockId));
            if (sheet.ObjectId != Guid.Empty)
                deleted.Add(CreateDeletedEntity(sheet.ObjectId));
            if (sheet.ImageId != Guid.Empty)
                deleted.Add(CreateDeletedEntity(sheet.ImageId));

            return deleted;
        }

        private static Entity CreateSheetEntity(DomainSheet sheet, Guid modelAssetId)
        {
            // SheetName wins unless it is blank; then Name is used, and a blank result becomes the
            // Untitled string. Example: SheetName "  " and Name " A1 " give "A1", since only the
            // chosen value is trimmed.
            var assignedName = string.IsNullOrWhiteSpace(sheet.SheetName) ? sheet.Name : sheet.SheetName;
            var normalizedName = string.IsNullOrWhiteSpace(assignedName) ? UIStrings.Untitled : assignedName.Trim();
            var components = new List<Component>
            {
                // Add sheet specific components first
                new Component
                {
                    // The Sheet and Asset components carry no value; their type tag alone marks
                    // the entity.
                    TypeTag = ComponentTypeTags.Sheet,
                },

                // Add generic asset components
                new Component
                {
                    TypeTag = ComponentTypeTags.Asset
                },                
                new Component
                {
                    TypeTag = ComponentTypeTags.AssignedName,
                    Value = new Data.Core.V1.AssignedName
                    {
                        Name = normalizedName
                    }.ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.Member,
                    Value = GrpcRelationshipFactory.CreateMember(
                        PersistenceModelIdHelper.ToZalsavex2InstanceParentObjectId(
                            sheet.ParentObjectId.GetValueOrDefault(modelAssetId),
                            modelAssetId)).ToByteString()
                },
            };

            // The number is trimmed first, so a whitespace-only number is treated as absent and no
            // SheetNumber component is added.
            var sheetNumber = sheet.SheetNumber?.Trim();
            if (!string.IsNullOrEmpty(sheetNumber))
            {
                components.Add(new Component
                {
                    TypeTag = ComponentTypeTags.SheetNumber,
                    Value = new Data.View.V1.SheetNumber
                    {
                        Number = sheetNumber,
                    }.ToByteString()
                });
            }

            // Sheets also get the domain-object components (reference geometry + external properties).
            sheet.ToComponents(components);

            // The sheet entity is keyed by ObjectId, which the drawing content and title block
            // reference as their parent.
            return new Entity
            {
                EntityId = ByteString.CopyFrom(sheet.ObjectId.ToBigEndianBytes()),
                Components = { components }
            };
        }

        private static Entity CreateDrawingContentEntity(DomainSheet sheet, Guid modelAssetId)
        {
            var components = new List<Component>
            {
                new Component
                {
                    // The drawing content presents the sheet image, belongs to the sheet entity
                    // and is drawn on the background layer.
                    TypeTag = ComponentTypeTags.DrawingContent
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.Presents,
                    Value = GrpcRelationshipFactory.CreatePresents(sheet.ImageId).ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.Member,
                    Value = GrpcRelationshipFactory.CreateMember(
                        PersistenceModelIdHelper.ToZalsavex2InstanceParentObjectId(sheet.ObjectId, modelAssetId)).ToByteString()
                },                
                new Component
                {
                    TypeTag = ComponentTypeTags.DrawLayer,
                    Value = new Data.View.V1.DrawLayer
                    {
                        Layer = Data.View.V1.DrawLayer.Types.Layer.Background
                    }.ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.Isometry,
                    Value = new Data.Core.V1.Isometry
                    {
                        Translation = new Data.Geometry.V1.Vector3
                        {
                            X = (sheet.Width ?? 0) * 0.5,
                            Y = (sheet.Height ?? 0) * 0.5
                        }
                    }.ToByteString()
                },
                // Drawing-content root carries ifc_value=Annotation and RevitCategoryValue=RasterImages.
                new Component
                {
                    TypeTag = ComponentTypeTags.IfcValue,
                    Value = new Data.External.V1.IfcValue
                    {
                        Value = Data.External.V1.Ifc.Annotation
                    }.ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.RevitCategoryValue,
                    Value = new Data.External.V1.RevitCategoryValue
                    {
                        Value = DomainRevitCategoryToZalsavexMapper.ToZalsavex(Models.Domain.DomainRevitCategory.RasterImages)
                    }.ToByteString()
                },
            };

            // Declare the sheet size, when known.
            var contentPlacement = GrpcComponentFactory.CreatePlacement2d(sheet.Width, sheet.Height);
            // A null placement means no Placement2d component is added, and the entity is still
            // emitted.
            if (contentPlacement != null)
            {
                components.Add(new Component
                {
                    TypeTag = ComponentTypeTags.Placement2d,
                    Value = contentPlacement.ToByteString()
                });
            }

            return new Entity
            {
                EntityId = ByteString.CopyFrom(sheet.DrawingContentId.ToBigEndianBytes()),
                Components = { components }
            };
        }

        private static Entity? CreateTitleBlockEntity(DomainSheet sheet, StandardLibraryModel? library)
        {
            // Every prerequisite must hold: non-empty title block and type ids, a library that is
            // present and configured, and both dimensions present and strictly positive. The
            // pattern matches also bind width and height for use below.
            if (sheet.TitleBlockId == Guid.Empty ||
                sheet.TitleBlockTypeId == Guid.Empty ||
                library?.IsConfigured != true ||
                sheet.TitleBlockWidthMeters is not { } width ||
                sheet.TitleBlockHeightMeters is not { } height ||
                width <= 0 ||
                height <= 0)
            {
                return null;
            }

            // The guard above proved the library is present, so unwrapping it here cannot fail.
            var config = library.Value;
            var components = new List<Component>
            {
                new Component
                {
                    // The instance points at the title-block type entity inside the standard
                    // library model, and the member relationship attaches the block directly to
                    // the sheet's ObjectId.
                    TypeTag = ComponentTypeTags.Instance,
                    Value = CreateTitleBlockInstance(sheet.TitleBlockTypeId, config).ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.Member,
                    Value = GrpcRelationshipFactory.CreateMember(sheet.ObjectId).ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.Tag,
                    Value = new Data.Tag.V1.Tag
                    {
                        Category = Data.Tag.V1.TagCategory.TitleBlock
                    }.ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.ParameterBindingsBehavior,
                    Value = CreateTitleBlockBindings(sheet.TitleBlockTypeId, width, height, config).ToByteString()
                },
                new Component
                {
                    TypeTag = ComponentTypeTags.Isometry,
                    Value = GrpcComponentFactory.CreateIsometry(null).ToByteString()
                },
            };

            return new Entity
            {
                EntityId = ByteString.CopyFrom(sheet.TitleBlockId.ToBigEndianBytes()),
                Components = { components }
            };
        }

        private static Data.Core.V1.Instance CreateTitleBlockInstance(
            Guid typeId,
            StandardLibraryModel library)
        {
            return new Data.Core.V1.Instance
            {
                Entity = new Extension.V1.EntityReference
                {
                    EntityId = ByteString.CopyFrom(typeId.ToBigEndianBytes())
                },
                Model = CreateLibraryModelReference(library)
            };
        }

        private static Data.Model.V1.ParameterBindingsBehavior CreateTitleBlockBindings(
            Guid typeId,
            double width,
            double height,
            StandardLibraryModel library)
        {
            // Parameter declarations are read from the type entity in the library model, and
            // resolved values are written to this entity's ResolvedParameters component.
            var behavior = new Data.Model.V1.ParameterBindingsBehavior
            {
                Declarations = new Extension.V1.DataReference
                {
                    EntityId = ByteString.CopyFrom(typeId.ToBigEndianBytes()),
                    ComponentId = ComponentTypeTags.ParameterDeclarations,
                    Model = CreateLibraryModelReference(library)
                },
                Resolved = new Extension.V1.DataReference
                {
                    ThisEntity = new Empty(),
                    ComponentId = ComponentTypeTags.ResolvedParameters
                }
            };

            // The four borders trace the rectangle counterclockwise, each starting where the
            // previous one ends. Example: width 0.42 and height 0.297 give bottom (0,0) to
            // (0.42,0), right to (0.42,0.297), top back to (0,0.297), and left down to (0,0).
            behavior.Bindings["line_border_bottom"] = Literal(Line(0, 0, 1, 0, width));
            behavior.Bindings["line_border_right"] = Literal(Line(width, 0, 0, 1, height));
            behavior.Bindings["line_border_top"] = Literal(Line(width, height, -1, 0, width));
            behavior.Bindings["line_border_left"] = Literal(Line(0, height, 0, -1, height));

            return behavior;
        }

        private static Data.Model.V1.ParameterBinding Literal(Data.Geometry.V1.Curve2 curve)
        {
            // Any.Pack stores the curve together with its type URL, so the binding can hold any
            // message type.
            return new Data.Model.V1.ParameterBinding
            {
                Value = Any.Pack(curve)
            };
        }

        private static Data.Geometry.V1.Curve2 Line(
            double originX,
            double originY,
            double directionX,
            double directionY,
            double length)
        {
            // The direction is passed as a unit vector, so the domain from 0 to length spans
            // exactly length units from the origin.
            return new Data.Geometry.V1.Curve2
            {
                Line = new Data.Geometry.V1.Line2
                {
                    Origin = new Data.Geometry.V1.Point2
                    {
                        X = originX,
                        Y = originY
                    },
                    Dir = new Data.Geometry.V1.UnitVector2
                    {
                        X = directionX,
                        Y = directionY
                    },
                    Domain = new Data.Geometry.V1.Domain
                    {
                        Start = 0,
                        End = length
                    }
                }
            };
        }

        private static Extension.V1.ModelReference CreateLibraryModelReference(StandardLibraryModel library)
        {
            // The model id and version together pin the exact library snapshot that the
            // title-block references resolve against.
            return new Extension.V1.ModelReference
            {
                ModelId = ByteString.CopyFrom(library.ModelId.ToBigEndianBytes()),
                ModelVersion = library.ModelVersion
            };
        }

        private static Entity CreateDeletedEntity(Guid entityId)
        {
            // A deletion marker carries only the id and the Deleted flag, with no components.
            return new Entity
            {
                EntityId = ByteString.CopyFrom(entityId.ToBigEndianBytes()),
                Deleted = new Empty()
            };
        }
    }
}
