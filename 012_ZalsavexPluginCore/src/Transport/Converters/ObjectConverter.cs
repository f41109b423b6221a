using System;
using System.Collections.Generic;
using System.Linq;
using Almetia.Core.Model;
using Almetia.Core.Model.Geometry;
using Zalsavex.Plugin.Core.Models.Domain;
using DomainPoint = Zalsavex.Plugin.Core.Models.Domain.DomainPoint;
using DomainLine = Zalsavex.Plugin.Core.Models.Domain.DomainLine;
using DomainPolyline = Zalsavex.Plugin.Core.Models.Domain.DomainPolyline;
using AlmetiaCorePoint = Almetia.Core.Model.Geometry.Point;
using AlmetiaCorePolyLine = Almetia.Core.Model.Geometry.PolyLine;

namespace Zalsavex.Plugin.Core.Transport.Converters
{
    /// <summary>
    /// Converts between domain objects and Almetia protocol types.
    /// </summary>
    public static class ObjectConverter
    {
        private const string FlatSceneDomainKindPropertyKey = "zalsavex/flatSceneDomainKind";
        /// <summary>
        /// Marker value stored under that key. ToAlmetia compares it with string ==, which is
        /// ordinal and case-sensitive, so only this exact lowercase text matches.
        /// </summary>
        private const string FlatSceneDomainKindBoard = "board";

        /// <summary>
        /// Converts an Almetia protocol IAlmetiaObject to a domain DomainObject.
        /// Returns null on failure.
        /// </summary>
        public static DomainObject ToDomain(IAlmetiaObject almetiaObject)
        {
            // A null input returns null at once, before any cast is tried.
            if (almetiaObject == null) return null;
            // Order matters: the first matching cast wins. If one Almetia type derives from another,
            // it must be tested before its base, or it converts as the base type.
            var sheetSet = almetiaObject as Almetia.Core.Model.Assets.SheetSet;
            // Sheet sets, 3D dynamic assets, sheets and view assets each go to the AssetConverter
            // overload for their type. Whatever AssetConverter returns, null included, is passed
            // straight out.
            if (sheetSet != null) return AssetConverter.ToDomain(sheetSet);
            var threeDAsset = almetiaObject as Almetia.Core.Model.Assets.ThreeDModelDynamicAsset;
            if (threeDAsset != null) return AssetConverter.ToDomain(threeDAsset);
            var sheet = almetiaObject as Almetia.Core.Model.Assets.Sheet;
            if (sheet != null) return AssetConverter.ToDomain(sheet);
            var viewAsset = almetiaObject as Almetia.Core.Model.Assets.ViewAsset;
            if (viewAsset != null) return AssetConverter.ToDomain(viewAsset);
            var viewport = almetiaObject as Almetia.Core.Model.Viewport;
            // Viewports and view annotation symbols are converted in this class rather than by
            // AssetConverter, and both are tried before StaticAsset.
            if (viewport != null) return AlmetiaViewportToDomain(viewport);
            var viewAnnotationSymbol = almetiaObject as Almetia.Core.Model.ViewAnnotationSymbol;
            if (viewAnnotationSymbol != null) return AlmetiaViewAnnotationSymbolToDomain(viewAnnotationSymbol);
            var staticAsset = almetiaObject as Almetia.Core.Model.Assets.StaticAsset;
            if (staticAsset != null) return AssetConverter.ToDomain(staticAsset);
            var almetiaAssetInstance = almetiaObject as Almetia.Core.Model.Assets.AlmetiaAssetInstance;
            // Almetia asset instances keep their own ObjectId. External asset instances, tried
            // next, come back with ObjectId set to Guid.Empty.
            if (almetiaAssetInstance != null) return AlmetiaCoreAssetInstanceToDomain(almetiaAssetInstance);
            var externalAssetInstance = almetiaObject as Almetia.Core.Model.Assets.ExternalAssetInstance;
            if (externalAssetInstance != null) return AlmetiaCoreExternalAssetInstanceToDomain(externalAssetInstance);
            var almetiaMesh = almetiaObject as Almetia.Core.Model.Geometry.AlmetiaMesh;
            // Each geometry kind has an Almetia form and an External form. The Almetia forms carry
            // their ObjectId into the domain object, while the External forms leave ObjectId
            // unassigned.
            if (almetiaMesh != null) return AlmetiaMeshToDomain(almetiaMesh);
            var externalMesh = almetiaObject as Almetia.Core.Model.Geometry.ExternalMesh;
            if (externalMesh != null) return ExternalMeshToDomain(externalMesh);
            var almetiaPoint = almetiaObject as Almetia.Core.Model.Geometry.AlmetiaPoint;
            if (almetiaPoint != null) return AlmetiaPointToDomain(almetiaPoint);
            var externalPoint = almetiaObject as Almetia.Core.Model.Geometry.ExternalPoint;
            if (externalPoint != null) return ExternalPointToAlmetiaPointDomain(externalPoint);
            var almetiaLine = almetiaObject as Almetia.Core.Model.Geometry.AlmetiaLine;
            if (almetiaLine != null) return AlmetiaLineToDomain(almetiaLine);
            var externalLine = almetiaObject as Almetia.Core.Model.Geometry.ExternalLine;
            if (externalLine != null) return ExternalLineToAlmetiaLineDomain(externalLine);
            var almetiaPolyLine = almetiaObject as Almetia.Core.Model.Geometry.AlmetiaPolyLine;
            if (almetiaPolyLine != null) return AlmetiaPolyLineToDomain(almetiaPolyLine);
            var externalPolyLine = almetiaObject as Almetia.Core.Model.Geometry.ExternalPolyLine;
            if (externalPolyLine != null) return ExternalPolyLineToAlmetiaPolyLineDomain(externalPolyLine);
            var comment = almetiaObject as Almetia.Core.Model.AlmetiaComment;
            // Comments are delegated to CommentConverter, and its result, null included, is
            // returned unchanged.
            if (comment != null) return CommentConverter.ToDomain(comment);
            // A deletion with an empty ObjectId is dropped as null. An empty ParentObjectId
            // becomes null, and a missing DeletedAlmetiaObjectType becomes 0.
            if (almetiaObject is Almetia.Core.Model.AlmetiaDeletedObject almetiaDeleted)
            {
                return almetiaDeleted.ObjectId == Guid.Empty ? null : new DomainDeletedChangeObject { ObjectId = almetiaDeleted.ObjectId, ParentObjectId = almetiaDeleted.ParentObjectId == Guid.Empty ? null : almetiaDeleted.ParentObjectId, DeletedAlmetiaObjectType = almetiaDeleted.DeletedAlmetiaObjectType ?? 0 };
            }

            // Boards are tried only after every asset, geometry, comment and deletion type, so a
            // type matched earlier never reaches this branch.
            var board = almetiaObject as Almetia.Core.Model.Board;
            if (board != null)
            {
                // BoardConverter supplies the base fields. If it yields null, the whole board
                // converts to null.
                var baseBoard = BoardConverter.ToDomain(board);
                if (baseBoard == null) return null;
                // The board's properties are copied into a new dictionary, so adding the marker
                // leaves the Almetia board's own Properties untouched. For example, a board whose
                // properties hold color=red becomes a domain object whose properties hold
                // color=red plus zalsavex/flatSceneDomainKind=board.
                var boardProperties = board.Properties != null
                    ? new Dictionary<string, string>(board.Properties)
                    : new Dictionary<string, string>();
                // The indexer overwrites any value already stored under the key, so the result
                // always carries the board marker.
                boardProperties[FlatSceneDomainKindPropertyKey] = FlatSceneDomainKindBoard;
                // The result is a plain DomainObject, not a DomainBoard. Only the id, name,
                // creator, timestamps and the tagged properties are taken over.
                return new DomainObject
                {
                    ObjectId = baseBoard.ObjectId,
                    Name = baseBoard.Name,
                    CreatedByUser = baseBoard.CreatedByUser,
                    CreatedTimestamp = baseBoard.CreatedTimestamp,
                    ModifiedTimestamp = baseBoard.ModifiedTimestamp,
                    Properties = boardProperties,
                };
            }

            // Generic fallback for any object not matched above. Objects that are not
            // IKnownAlmetiaObject get Guid.Empty as their ObjectId.
            var knownObj = almetiaObject as IKnownAlmetiaObject;
            string name = null;
            // "name" takes precedence over "almetia/name". If neither key is present, Name stays
            // null.
            if (almetiaObject.Properties != null && almetiaObject.Properties.TryGetValue("name", out var nameValue))
                name = nameValue;
            else if (almetiaObject.Properties != null && almetiaObject.Properties.TryGetValue("almetia/name", out var almetiaNameValue))
                name = almetiaNameValue;

            // Properties is assigned by reference here, unlike the copy made in the board branch.
            // ParentObjectId is the container id only when the object implements IContainedObject,
            // and null otherwise.
            var domainObject = new DomainObject
            {
                Name = name,
                ObjectId = knownObj?.ObjectId ?? Guid.Empty,
                ParentObjectId = (almetiaObject as IContainedObject)?.ContainerId,
                Properties = almetiaObject.Properties,
                SourceProperties = SourcePropertiesConverter.ToDomain(almetiaObject.SourceProperties),
                ExternalProperties = ExternalPropertiesConverter.ToDomain(almetiaObject.ExternalProperties),
            };

            // The matrix is assigned only when present, so a null matrix leaves the DomainObject's
            // own default in place.
            if (almetiaObject.TransformationMatrix != null)
            {
                domainObject.TransformationMatrix = almetiaObject.TransformationMatrix;
            }
            return domainObject;
        }

        /// <summary>
        /// Converts a domain DomainObject to an Almetia protocol IAlmetiaObject.
        /// Returns null on failure.
        /// </summary>
        public static IAlmetiaObject ToAlmetia(DomainObject domainObject)
        {
            // A null input returns null before any type test.
            if (domainObject == null) return null;
            if (domainObject is DomainSheetSet sheetSet) return AssetConverter.ToAlmetia(sheetSet);
            if (domainObject is DomainThreeDModelDynamicAsset threeDAsset) return AssetConverter.ToAlmetia(threeDAsset);
            if (domainObject is DomainSheet sheet) return AssetConverter.ToAlmetia(sheet);
            if (domainObject is DomainViewAsset viewAsset) return AssetConverter.ToAlmetia(viewAsset);
            // Viewports and view annotation symbols convert to null when their ObjectId is
            // Guid.Empty.
            if (domainObject is DomainViewport domainViewport) return DomainViewportToAlmetia(domainViewport);
            if (domainObject is DomainViewAnnotationSymbol domainViewAnnotationSymbol) return DomainViewAnnotationSymbolToAlmetia(domainViewAnnotationSymbol);
            if (domainObject is DomainStaticAsset staticAsset) return AssetConverter.ToAlmetia(staticAsset);
            // Asset instances with a Guid.Empty ObjectId, such as those built from an
            // ExternalAssetInstance, convert to null.
            if (domainObject is DomainAssetInstance domainAssetInstance) return AlmetiaAssetInstanceDomainToAlmetia(domainAssetInstance);
            // Meshes, points, lines and polylines always become the Almetia forms, never the
            // External ones. An object read from an External form therefore goes back as an
            // Almetia form carrying whatever ObjectId the domain object holds.
            if (domainObject is DomainMesh domainMesh) return AlmetiaMeshFromDomain(domainMesh);
            if (domainObject is DomainPoint domainPoint) return AlmetiaPointFromDomain(domainPoint);
            if (domainObject is DomainLine domainLine) return AlmetiaLineFromDomain(domainLine);
            // A DomainSpace is tested before DomainPolyline and exported as a polyline of its
            // first boundary ring.
            if (domainObject is Zalsavex.Plugin.Core.Domain.Data.Spatial.DomainSpace domainSpace) return AlmetiaPolyLineFromDomainSpace(domainSpace);
            if (domainObject is DomainPolyline domainPolyline) return AlmetiaPolyLineFromDomain(domainPolyline);
            if (domainObject is DomainComment domainComment) return CommentConverter.ToAlmetia(domainComment);
            // A deletion marker with an empty ObjectId skips this branch. It then falls through to
            // the board check and, without the marker, ends as null.
            if (domainObject is DomainDeletedChangeObject deleted && domainObject.ObjectId != Guid.Empty)
            {
                return new Almetia.Core.Model.AlmetiaDeletedObject { ObjectId = domainObject.ObjectId, ParentObjectId = domainObject.ParentObjectId ?? Guid.Empty, DeletedAlmetiaObjectType = deleted.DeletedAlmetiaObjectType };
            }

            if (domainObject.Properties != null &&
                domainObject.Properties.TryGetValue(FlatSceneDomainKindPropertyKey, out var flatSceneKind) &&
                flatSceneKind == FlatSceneDomainKindBoard)
            {
                // A null Name becomes an empty string. The object's properties, marker included,
                // are not passed into the DomainBoard.
                return BoardConverter.ToAlmetia(new DomainBoard
                {
                    ObjectId = domainObject.ObjectId,
                    Name = domainObject.Name ?? string.Empty,
                    CreatedByUser = domainObject.CreatedByUser,
                    CreatedTimestamp = domainObject.CreatedTimestamp,
                    ModifiedTimestamp = domainObject.ModifiedTimestamp,
                });
            }

            // Every domain object not matched above ends here and converts to null, so callers of
            // ToAlmetia must expect null results.
            return CreateAlmetiaObjectFromDomain();
        }

        /// <summary>
        /// Fallback for domain objects without a known Almetia counterpart. Always returns null.
        /// </summary>
        private static IAlmetiaObject CreateAlmetiaObjectFromDomain()
        {
            return null;
        }

        /// <summary>
        /// Resolves a nullable domain unit. A null unit defaults to meters, and any other value is
        /// mapped by UnitConverter.
        /// </summary>
        private static Almetia.Core.Model.Geometry.Unit ParseDomainUnitToAlmetia(DomainUnit? domainUnit)
        {
            if (domainUnit == null)
            {
                return Almetia.Core.Model.Geometry.Unit.Meter;
            }

            return UnitConverter.ToAlmetia(domainUnit.Value);
        }

        private static DomainMesh AlmetiaMeshToDomain(Almetia.Core.Model.Geometry.AlmetiaMesh almetiaMesh)
        {
            // Opacity defaults to 1 when the Almetia mesh has none. The vertex and face lists are
            // assigned without the copying done in AlmetiaMeshFromDomain.
            return new DomainMesh
            {
                ObjectId = almetiaMesh.ObjectId,
                ParentObjectId = almetiaMesh.ContainerId,
                Properties = almetiaMesh.Properties,
                Unit = UnitConverter.ToDomain(almetiaMesh.Unit),
                SourceProperties = SourcePropertiesConverter.ToDomain(almetiaMesh.SourceProperties),
                ExternalProperties = ExternalPropertiesConverter.ToDomain(almetiaMesh.ExternalProperties),
                Vertices = almetiaMesh.Vertices,
                Faces = almetiaMesh.Faces,
                BaseColor = ToDomainBaseColor(almetiaMesh.BaseColor),
                Opacity = almetiaMesh.Opacity ?? 1d,
                PropertyBlobRepresentations = GetAlmetiaMeshPropertyBlobRepresentations(almetiaMesh),
            };
        }

        private static DomainMesh ExternalMeshToDomain(Almetia.Core.Model.Geometry.ExternalMesh externalMesh)
        {
            // Same field mapping as AlmetiaMeshToDomain, except that ObjectId is not assigned.
            return new DomainMesh
            {
                ParentObjectId = externalMesh?.ContainerId,
                Properties = externalMesh.Properties,
                Unit = UnitConverter.ToDomain(externalMesh.Unit),
                SourceProperties = SourcePropertiesConverter.ToDomain(externalMesh.SourceProperties),
                ExternalProperties = ExternalPropertiesConverter.ToDomain(externalMesh.ExternalProperties),
                Vertices = externalMesh.Vertices,
                Faces = externalMesh.Faces,
                BaseColor = ToDomainBaseColor(externalMesh.BaseColor),
                Opacity = externalMesh.Opacity ?? 1d,
                PropertyBlobRepresentations = GetAlmetiaMeshPropertyBlobRepresentations(externalMesh),
            };
        }

        private static DomainPoint AlmetiaPointToDomain(Almetia.Core.Model.Geometry.AlmetiaPoint almetiaPoint)
        {
            // Copies coordinates as they are. The unit is mapped by UnitConverter, so X, Y and Z
            // keep their numeric values and are not rescaled here.
            return new DomainPoint
            {
                ObjectId = almetiaPoint.ObjectId,
                ParentObjectId = almetiaPoint.ContainerId,
                Properties = almetiaPoint.Properties,
                Unit = UnitConverter.ToDomain(almetiaPoint.Unit),
                SourceProperties = SourcePropertiesConverter.ToDomain(almetiaPoint.SourceProperties),
                ExternalProperties = ExternalPropertiesConverter.ToDomain(almetiaPoint.ExternalProperties),
                X = almetiaPoint.X,
                Y = almetiaPoint.Y,
                Z = almetiaPoint.Z
            };
        }

        private static DomainPoint ExternalPointToAlmetiaPointDomain(Almetia.Core.Model.Geometry.ExternalPoint externalPoint)
        {
            // Same mapping as AlmetiaPointToDomain, except that ObjectId is not assigned.
            return new DomainPoint
            {
                ParentObjectId = externalPoint?.ContainerId,
                Properties = externalPoint.Properties,
                Unit = UnitConverter.ToDomain(externalPoint.Unit),
                SourceProperties = SourcePropertiesConverter.ToDomain(externalPoint.SourceProperties),
                ExternalProperties = ExternalPropertiesConverter.ToDomain(externalPoint.ExternalProperties),
                X = externalPoint.X,
                Y = externalPoint.Y,
                Z = externalPoint.Z
            };
        }

        private static DomainLine AlmetiaLineToDomain(Almetia.Core.Model.Geometry.AlmetiaLine almetiaLine)
        {
            // Start and End each go through PointConverter on their own, separately from the
            // line's Unit mapping.
            return new DomainLine
            {
                ObjectId = almetiaLine.ObjectId,
                ParentObjectId = almetiaLine.ContainerId,
                Properties = almetiaLine.Properties,
                Unit = UnitConverter.ToDomain(almetiaLine.Unit),
                SourceProperties = SourcePropertiesConverter.ToDomain(almetiaLine.SourceProperties),
                ExternalProperties = ExternalPropertiesConverter.ToDomain(almetiaLine.ExternalProperties),
                Start = PointConverter.ToDomain(almetiaLine.Start),
                End = PointConverter.ToDomain(almetiaLine.End)
            };
        }

        private static DomainLine ExternalLineToAlmetiaLineDomain(Almetia.Core.Model.Geometry.ExternalLine externalLine)
        {
            // Same mapping as AlmetiaLineToDomain, except that ObjectId is not assigned.
            return new DomainLine
            {
                ParentObjectId = externalLine?.ContainerId,
                Properties = externalLine.Properties,
                Unit = UnitConverter.ToDomain(externalLine.Unit),
                SourceProperties = SourcePropertiesConverter.ToDomain(externalLine.SourceProperties),
                ExternalProperties = ExternalPropertiesConverter.ToDomain(externalLine.ExternalProperties),
                Start = PointConverter.ToDomain(externalLine.Start),
                End = PointConverter.ToDomain(externalLine.End)
            };
        }

        private static DomainPolyline AlmetiaPolyLineToDomain(Almetia.Core.Model.Geometry.AlmetiaPolyLine almetiaPolyLine)
        {
            // A null point list stays null rather than becoming empty. Otherwise every point is
            // converted by PointConverter and the input order is kept.
            var points = almetiaPolyLine.Points?.Select(PointConverter.ToDomain).ToList();

            return new DomainPolyline
            {
                ObjectId = almetiaPolyLine.ObjectId,
                ParentObjectId = almetiaPolyLine.ContainerId,
                Properties = almetiaPolyLine.Properties,
                Unit = UnitConverter.ToDomain(almetiaPolyLine.Unit),
                SourceProperties = SourcePropertiesConverter.ToDomain(almetiaPolyLine.SourceProperties),
                ExternalProperties = ExternalPropertiesConverter.ToDomain(almetiaPolyLine.ExternalProperties),
                Points = points
            };
        }

        private static DomainPolyline ExternalPolyLineToAlmetiaPolyLineDomain(Almetia.Core.Model.Geometry.ExternalPolyLine externalPolyLine)
        {
            // Same point handling as AlmetiaPolyLineToDomain, and ObjectId is not assigned.
            var points = externalPolyLine.Points?.Select(PointConverter.ToDomain).ToList();

            return new DomainPolyline
            {
                ParentObjectId = externalPolyLine?.ContainerId,
                Properties = externalPolyLine.Properties,
                Unit = UnitConverter.ToDomain(externalPolyLine.Unit),
                SourceProperties = SourcePropertiesConverter.ToDomain(externalPolyLine.SourceProperties),
                ExternalProperties = ExternalPropertiesConverter.ToDomain(externalPolyLine.ExternalProperties),
                Points = points
            };
        }

        private static DomainBaseColor ToDomainBaseColor(Almetia.Core.Model.Geometry.BaseColor almetiaBaseColor)
        {
            // A color needs at least three channels, and entries past the third are ignored. For
            // example, [0.2, 0.4, 0.6, 1.0] gives R 0.2, G 0.4 and B 0.6. A missing color or fewer
            // than three channels gives null, and a missing ColorSpace becomes 0.
            if (almetiaBaseColor?.Color != null && almetiaBaseColor.Color.Count >= 3)
            {
                return new DomainBaseColor
                {
                    R = almetiaBaseColor.Color[0],
                    G = almetiaBaseColor.Color[1],
                    B = almetiaBaseColor.Color[2],
                    ColorSpace = almetiaBaseColor.ColorSpace ?? 0,
                };
            }
            return null;
        }

        private static Almetia.Core.Model.Geometry.BaseColor ToAlmetiaBaseColor(DomainBaseColor domainBaseColor)
        {
            if (domainBaseColor != null)
            {
                return new Almetia.Core.Model.Geometry.BaseColor
                {
                    Color = new List<double> { domainBaseColor.R, domainBaseColor.G, domainBaseColor.B },
                    ColorSpace = domainBaseColor.ColorSpace,
                };
            }
            return null;
        }

        private static Almetia.Core.Model.Geometry.AlmetiaMesh AlmetiaMeshFromDomain(DomainMesh domainMesh)
        {
            // Null vertex or face lists become empty lists. Non-null lists are copied, so later
            // edits to the domain mesh do not reach the Almetia mesh.
            var vertices = domainMesh.Vertices != null ? new List<double>(domainMesh.Vertices) : new List<double>();
            var faces = domainMesh.Faces != null ? new List<int>(domainMesh.Faces) : new List<int>();

            // ContainerId is not set in the initializer; it is assigned below through
            // IContainedObject. Opacity passes through unchanged, null included.
            var result = new Almetia.Core.Model.Geometry.AlmetiaMesh
            {
                ObjectId = domainMesh.ObjectId,
                Unit = ParseDomainUnitToAlmetia(domainMesh.Unit),
                Properties = domainMesh.Properties,
                SourceProperties = SourcePropertiesConverter.ToAlmetia(domainMesh.SourceProperties),
                ExternalProperties = ExternalPropertiesConverter.ToAlmetia(domainMesh.ExternalProperties),
                Vertices = vertices,
                Faces = faces,
                BaseColor = ToAlmetiaBaseColor(domainMesh.BaseColor),
                Opacity = domainMesh.Opacity,
            };
            // Blob representations are attached after construction, through reflection by property
            // name.
            SetAlmetiaMeshPropertyBlobRepresentations(result, domainMesh.PropertyBlobRepresentations);
            // The container id is set only if the Almetia type implements IContainedObject;
            // otherwise the domain ParentObjectId is not carried over.
            if (result is IContainedObject containedObject)
            {
                containedObject.ContainerId = domainMesh.ParentObjectId;
            }
            return result;
        }

        /// <summary>
        /// Reads PropertyBlobRepresentations by name through reflection, so the same method serves
        /// both AlmetiaMesh and ExternalMesh.
        /// </summary>
        private static DomainRepresentation[] GetAlmetiaMeshPropertyBlobRepresentations(object almetiaMesh)
        {
            if (almetiaMesh == null)
            {
                return null;
            }
            var prop = almetiaMesh.GetType().GetProperty("PropertyBlobRepresentations");
            var value = prop?.GetValue(almetiaMesh);
            var enumerable = value as IEnumerable<IRepresentation>;
            // A missing property, a null value, or a value that is not an
            // IEnumerable<IRepresentation> all give null.
            if (enumerable == null) return null;
            var result = RepresentationConverter.ToDomain(enumerable).ToArray();
            // An empty result is turned into null, so the domain mesh holds either null or a
            // non-empty array.
            return result.Length > 0 ? result : null;
        }

        private static void SetAlmetiaMeshPropertyBlobRepresentations(object almetiaMesh, DomainRepresentation[] domainReps)
        {
            if (almetiaMesh == null)
            {
                return;
            }
            var prop = almetiaMesh.GetType().GetProperty("PropertyBlobRepresentations");
            // Nothing is written when the property is missing or there are no representations, so
            // the Almetia mesh keeps its current value rather than receiving an empty array.
            if (prop == null || domainReps == null || domainReps.Length == 0)
            {
                return;
            }
            var representations = RepresentationConverter.ToAlmetia(domainReps).ToArray();
            // SetValue stores an array of the converted representations. The property's type must
            // accept that array, or reflection throws.
            prop.SetValue(almetiaMesh, representations);
        }

        private static Almetia.Core.Model.Geometry.AlmetiaPoint AlmetiaPointFromDomain(DomainPoint domain)
        {
            // The unit is resolved once and applied to the point; a null domain unit becomes
            // meters.
            var unit = ParseDomainUnitToAlmetia(domain.Unit);

            var result = new Almetia.Core.Model.Geometry.AlmetiaPoint
            {
                X = domain.X,
                Y = domain.Y,
                Z = domain.Z,
                Unit = unit,
                ObjectId = domain.ObjectId,
                Properties = domain.Properties,
                SourceProperties = SourcePropertiesConverter.ToAlmetia(domain.SourceProperties),
                ExternalProperties = ExternalPropertiesConverter.ToAlmetia(domain.ExternalProperties),
            };
            // The container id is copied only when the Almetia point implements IContainedObject.
            if (result is IContainedObject containedObject)
            {
                containedObject.ContainerId = domain.ParentObjectId;
            }
            return result;
        }

        private static Almetia.Core.Model.Geometry.AlmetiaLine AlmetiaLineFromDomain(DomainLine domain)
        {
            // The line's unit is resolved once and stamped onto both endpoints, so the line and
            // its two points always share one unit.
            var unit = ParseDomainUnitToAlmetia(domain.Unit);

            // Start and End must be non-null, because their coordinates are read directly.
            var startPoint = new Almetia.Core.Model.Geometry.Point
            {
                X = domain.Start.X,
                Y = domain.Start.Y,
                Z = domain.Start.Z,
                Unit = unit
            };

            var endPoint = new Almetia.Core.Model.Geometry.Point
            {
                X = domain.End.X,
                Y = domain.End.Y,
                Z = domain.End.Z,
                Unit = unit
            };

            var result = new Almetia.Core.Model.Geometry.AlmetiaLine
            {
                Start = startPoint,
                End = endPoint,
                Unit = unit,
                ObjectId = domain.ObjectId,
                Properties = domain.Properties,
                SourceProperties = SourcePropertiesConverter.ToAlmetia(domain.SourceProperties),
                ExternalProperties = ExternalPropertiesConverter.ToAlmetia(domain.ExternalProperties),
            };
            if (result is IContainedObject containedObject)
            {
                containedObject.ContainerId = domain.ParentObjectId;
            }
            return result;
        }

        private static Almetia.Core.Model.Geometry.AlmetiaPolyLine AlmetiaPolyLineFromDomain(DomainPolyline domain)
        {
            var unit = ParseDomainUnitToAlmetia(domain.Unit);

            // A null point list yields an empty list here, so the Almetia polyline always gets an
            // array, possibly empty.
            var points = DomainPointsToAlmetiaPoints(domain.Points, unit);

            var result = new Almetia.Core.Model.Geometry.AlmetiaPolyLine
            {
                Points = points.ToArray(),
                Unit = unit,
                ObjectId = domain.ObjectId,
                Properties = domain.Properties,
                SourceProperties = SourcePropertiesConverter.ToAlmetia(domain.SourceProperties),
                ExternalProperties = ExternalPropertiesConverter.ToAlmetia(domain.ExternalProperties),
            };
            if (result is IContainedObject containedObject)
            {
                containedObject.ContainerId = domain.ParentObjectId;
            }
            return result;
        }

        /// <summary>
        /// Exports a space as a polyline of its first boundary ring only; any further rings are not
        /// exported. For example, a space with three rings whose first ring has five points gives a
        /// five-point polyline. It returns null when there are no rings.
        /// </summary>
        private static Almetia.Core.Model.Geometry.AlmetiaPolyLine AlmetiaPolyLineFromDomainSpace(Zalsavex.Plugin.Core.Domain.Data.Spatial.DomainSpace domain)
        {
            if (domain.BoundaryRings == null || domain.BoundaryRings.Count == 0)
            {
                return null;
            }

            var firstRing = domain.BoundaryRings[0];
            // Two points are the fewest that form a segment, so a null first ring or one with
            // fewer than two points gives null.
            if (firstRing == null || firstRing.Count < 2)
            {
                return null;
            }

            // A temporary DomainPolyline carries the space's id, container, name, unit and
            // properties, so the ordinary polyline path handles the unit, points and container.
            var polyline = new DomainPolyline
            {
                ObjectId = domain.ObjectId,
                ParentObjectId = domain.ParentObjectId,
                Name = domain.Name,
                Properties = domain.Properties,
                Unit = domain.Unit,
                SourceProperties = domain.SourceProperties,
                ExternalProperties = domain.ExternalProperties,
                Points = firstRing,
            };
            return AlmetiaPolyLineFromDomain(polyline);
        }

        /// <summary>
        /// Builds Almetia points in input order, each stamped with the given unit. A null input
        /// gives an empty list, not null.
        /// </summary>
        private static List<Almetia.Core.Model.Geometry.Point> DomainPointsToAlmetiaPoints(IReadOnlyList<DomainPoint3D> domainPoints, Almetia.Core.Model.Geometry.Unit almetiaUnit)
        {
            var points = new List<Almetia.Core.Model.Geometry.Point>();
            if (domainPoints == null)
                return points;

            foreach (var domainPoint in domainPoints)
            {
                points.Add(new Almetia.Core.Model.Geometry.Point
                {
                    X = domainPoint.X,
                    Y = domainPoint.Y,
                    Z = domainPoint.Z,
                    Unit = almetiaUnit
                });
            }

            return points;
        }

        /// <summary>
        /// Converts a collection of Almetia objects to domain objects.
        /// Returns an empty collection if input is null.
        /// </summary>
        public static IEnumerable<DomainObject> ToDomain(IEnumerable<IAlmetiaObject> almetiaObjects)
        {
            return almetiaObjects?.Where(o => o != null).Select(o => ToDomain(o)) ?? Enumerable.Empty<DomainObject>();
        }

        /// <summary>
        /// Converts a collection of domain objects to Almetia objects.
        /// Returns an empty collection if input is null.
        /// </summary>
        public static IEnumerable<IAlmetiaObject> ToAlmetia(IEnumerable<DomainObject> domainObjects)
        {
            return domainObjects?.Where(o => o != null).Select(o => ToAlmetia(o)) ?? Enumerable.Empty<IAlmetiaObject>();
        }

        /// <summary>
        /// Converts a domain artifact to its Almetia counterpart.
        /// </summary>
        public static Artifact ToAlmetia(Models.Domain.DomainArtifact domainArtifact)
        {
            return ArtifactConverter.ToAlmetia(domainArtifact);
        }

        /// <summary>
        /// Converts a core Artifact to its domain counterpart.
        /// </summary>
        public static DomainArtifact ToDomain(Artifact almetiaArtifact)
        {
            return ArtifactConverter.ToDomain(almetiaArtifact);
        }

        /// <summary>
        /// Converts a collection of domain artifacts to their Almetia counterparts.
        /// </summary>
        public static IEnumerable<Artifact> ToAlmetia(IEnumerable<Models.Domain.DomainArtifact> domainArtifacts)
        {
            // Null artifacts are skipped, and the sequence is lazy like the object overloads. A
            // null input gives an empty sequence.
            return domainArtifacts?.Where(a => a != null).Select(a => ArtifactConverter.ToAlmetia(a)) ?? Enumerable.Empty<Artifact>();
        }

        /// <summary>
        /// Converts a collection of Artifact objects to their domain counterparts.
        /// </summary>
        public static IEnumerable<Models.Domain.DomainArtifact> ToDomain(IEnumerable<Artifact> almetiaArtifacts)
        {
            return almetiaArtifacts?.Where(a => a != null).Select(a => ArtifactConverter.ToDomain(a)) ?? Enumerable.Empty<Models.Domain.DomainArtifact>();
        }

        private static DomainAssetInstance AlmetiaCoreAssetInstanceToDomain(Almetia.Core.Model.Assets.AlmetiaAssetInstance almetia)
        {
            // ReferenceAssetId is Guid.Empty unless Asset is an AlmetiaReference. The nested
            // transform is flattened row by row into a flat array, which is null when no transform
            // or no values are present.
            return new DomainAssetInstance
            {
                ObjectId = almetia.ObjectId,
                ParentObjectId = almetia.ContainerId,
                ReferenceAssetId = (almetia.Asset as AlmetiaReference)?.ObjectId ?? Guid.Empty,
                Name = almetia.Name,
                Order = almetia.Order,
                Properties = almetia.Properties,
                TransformationMatrix = FlattenTransform(almetia.Transform?.TransformMatrix),
                SourceProperties = SourcePropertiesConverter.ToDomain(almetia.SourceProperties),
                ExternalProperties = ExternalPropertiesConverter.ToDomain(almetia.ExternalProperties),
            };
        }

        private static DomainAssetInstance AlmetiaCoreExternalAssetInstanceToDomain(Almetia.Core.Model.Assets.ExternalAssetInstance almetia)
        {
            // ExternalAssetInstance values are read through reflection by property name, so a
            // missing property simply yields an empty id or null.
            var referenceAssetId = GetAmbReferenceAssetId(almetia);
            var externalId = GetAmbPropertyString(almetia, "ExternalId");
            var externalIdType = GetAmbPropertyExternalIdTypeString(almetia, "ExternalIdType");
            // A null source-properties result is replaced with a new object, so the external id
            // and type can be filled in.
            var sourceProperties = SourcePropertiesConverter.ToDomain(almetia.SourceProperties) ?? new DomainSourceProperties();
            // The external id and id type fill SourceId and SourceSystem only when those are
            // empty, so values already present take precedence.
            if (!string.IsNullOrEmpty(externalId) && string.IsNullOrEmpty(sourceProperties.SourceId))
            {
                sourceProperties.SourceId = externalId;
            }
            if (!string.IsNullOrEmpty(externalIdType) && string.IsNullOrEmpty(sourceProperties.SourceSystem))
            {
                sourceProperties.SourceSystem = externalIdType;
            }
            // ObjectId is Guid.Empty, so ToAlmetia converts this instance to null if it is sent
            // back. The nested Transform takes precedence, and TransformationMatrix is used only
            // when flattening gives null.
            return new DomainAssetInstance
            {
                ObjectId = Guid.Empty,
                ParentObjectId = almetia.ContainerId,
                ReferenceAssetId = referenceAssetId,
                Name = almetia.Name,
                Properties = almetia.Properties,
                TransformationMatrix = FlattenTransform(almetia.Transform?.TransformMatrix) ?? almetia.TransformationMatrix,
                SourceProperties = sourceProperties,
                ExternalProperties = ExternalPropertiesConverter.ToDomain(almetia.ExternalProperties),
            };
        }

        /// <summary>
        /// Reads Asset and then its ObjectId by reflection, so any asset type with a Guid ObjectId
        /// works, not just AlmetiaReference. A missing piece gives Guid.Empty, and the argument
        /// itself must be non-null.
        /// </summary>
        private static Guid GetAmbReferenceAssetId(object almetia)
        {
            var asset = almetia.GetType().GetProperty("Asset")?.GetValue(almetia);
            if (asset == null) return Guid.Empty;
            var objectId = asset.GetType().GetProperty("ObjectId")?.GetValue(asset);
            return objectId is Guid g ? g : Guid.Empty;
        }

        private static string GetAmbPropertyString(object almetia, string propertyName)
        {
            // Returns null when the property is missing, when its value is null, or when the value
            // is not a string.
            return almetia.GetType().GetProperty(propertyName)?.GetValue(almetia) as string;
        }

        private static string GetAmbPropertyExternalIdTypeString(object almetia, string propertyName)
        {
            // Uses ToString instead of a cast, so non-string values such as enums come back as
            // text. A missing property or null value gives null.
            return almetia.GetType().GetProperty(propertyName)?.GetValue(almetia)?.ToString();
        }

        private static DomainViewport AlmetiaViewportToDomain(Viewport almetiaViewport)
        {
            // Scale is carried over only when present; otherwise the domain Scale is null.
            var scale = almetiaViewport.Scale != null
                ? new DomainScale(almetiaViewport.Scale.Factor, almetiaViewport.Scale.ScaleString)
                : null;
            DomainOutline2 bounds = null;
            // Bounds need both corners; if either is missing, Bounds stays null. Only X and Y of
            // each corner are taken.
            if (almetiaViewport.Bounds?.Min != null && almetiaViewport.Bounds?.Max != null)
            {
                bounds = new DomainOutline2(
                    new DomainPoint2(almetiaViewport.Bounds.Min.X, almetiaViewport.Bounds.Min.Y),
                    new DomainPoint2(almetiaViewport.Bounds.Max.X, almetiaViewport.Bounds.Max.Y));
            }
            // ViewReferenceId is null unless ViewReference is an AlmetiaReference.
            return new DomainViewport
            {
                ObjectId = almetiaViewport.ObjectId,
                Name = almetiaViewport.Name,
                Properties = almetiaViewport.Properties,
                ParentObjectId = almetiaViewport.ContainerId,
                ExternalProperties = ExternalPropertiesConverter.ToDomain(almetiaViewport.ExternalProperties),
                SourceProperties = SourcePropertiesConverter.ToDomain(almetiaViewport.SourceProperties),
                ViewReferenceId = (almetiaViewport.ViewReference as AlmetiaReference)?.ObjectId,
                Scale = scale,
                Bounds = bounds,
            };
        }

        private static Viewport DomainViewportToAlmetia(DomainViewport domain)
        {
            // A viewport without an id is not converted, and ToAlmetia then returns null for it.
            if (domain.ObjectId == Guid.Empty)
            {
                return null;
            }
            var result = new Viewport
            {
                ObjectId = domain.ObjectId,
                Name = domain.Name ?? string.Empty,
                Properties = domain.Properties,
                ContainerId = domain.ParentObjectId,
                ExternalProperties = ExternalPropertiesConverter.ToAlmetia(domain.ExternalProperties),
                SourceProperties = SourcePropertiesConverter.ToAlmetia(domain.SourceProperties),
            };
            // A missing or empty view reference id leaves ViewReference unset rather than pointing
            // at Guid.Empty.
            if (domain.ViewReferenceId is Guid viewReferenceId && viewReferenceId != Guid.Empty)
            {
                result.ViewReference = new AlmetiaReference(viewReferenceId);
            }
            // Scale is written only when the domain viewport has one, so a null Scale leaves the
            // Almetia default in place.
            if (domain.Scale != null)
            {
                result.Scale = new Almetia.Core.Model.Geometry.Scale { Factor = domain.Scale.Factor, ScaleString = domain.Scale.ScaleString };
            }
            // Both corners must be present for Bounds to be written.
            if (domain.Bounds?.Min != null && domain.Bounds.Max != null)
            {
                result.Bounds = new Almetia.Core.Model.Geometry2.Outline2
                {
                    Min = new Almetia.Core.Model.Geometry2.Point2 { X = domain.Bounds.Min.X, Y = domain.Bounds.Min.Y },
                    Max = new Almetia.Core.Model.Geometry2.Point2 { X = domain.Bounds.Max.X, Y = domain.Bounds.Max.Y },
                };
            }
            return result;
        }

        private static DomainViewAnnotationSymbol AlmetiaViewAnnotationSymbolToDomain(ViewAnnotationSymbol almetiaSymbol)
        {
            // Follows the viewport mapping without name, scale or bounds. ViewReferenceId is null
            // unless ViewReference is an AlmetiaReference.
            return new DomainViewAnnotationSymbol
            {
                ObjectId = almetiaSymbol.ObjectId,
                Properties = almetiaSymbol.Properties,
                ParentObjectId = almetiaSymbol.ContainerId,
                ExternalProperties = ExternalPropertiesConverter.ToDomain(almetiaSymbol.ExternalProperties),
                SourceProperties = SourcePropertiesConverter.ToDomain(almetiaSymbol.SourceProperties),
                ViewReferenceId = (almetiaSymbol.ViewReference as AlmetiaReference)?.ObjectId,
            };
        }

        private static ViewAnnotationSymbol DomainViewAnnotationSymbolToAlmetia(DomainViewAnnotationSymbol domain)
        {
            // A symbol without an id is not converted, and ToAlmetia then returns null for it.
            if (domain.ObjectId == Guid.Empty)
            {
                return null;
            }
            var result = new ViewAnnotationSymbol
            {
                ObjectId = domain.ObjectId,
                Properties = domain.Properties,
                ContainerId = domain.ParentObjectId,
                ExternalProperties = ExternalPropertiesConverter.ToAlmetia(domain.ExternalProperties),
                SourceProperties = SourcePropertiesConverter.ToAlmetia(domain.SourceProperties),
            };
            // As with viewports, an empty or missing view reference id leaves ViewReference unset.
            if (domain.ViewReferenceId is Guid viewReferenceId && viewReferenceId != Guid.Empty)
            {
                result.ViewReference = new AlmetiaReference(viewReferenceId);
            }
            return result;
        }

        private static Almetia.Core.Model.Assets.AlmetiaAssetInstance AlmetiaAssetInstanceDomainToAlmetia(DomainAssetInstance domain)
        {
            // Instances without an id convert to null.
            if (domain.ObjectId == Guid.Empty) return null;
            // Asset is always set to a reference, even when ReferenceAssetId is Guid.Empty.
            // Transform comes from UnflattenToTransform, so a null or short matrix becomes the
            // identity.
            var result = new Almetia.Core.Model.Assets.AlmetiaAssetInstance
            {
                Asset = new AlmetiaReference(domain.ReferenceAssetId),
                Name = domain.Name ?? string.Empty,
                ObjectId = domain.ObjectId,
                Properties = domain.Properties,
                Order = domain.Order,
                Transform = UnflattenToTransform(domain.TransformationMatrix),
                SourceProperties = SourcePropertiesConverter.ToAlmetia(domain.SourceProperties),
                ExternalProperties = ExternalPropertiesConverter.ToAlmetia(domain.ExternalProperties),
            };
            // The container id is copied only when the Almetia instance implements
            // IContainedObject.
            if (result is IContainedObject containedObject)
            {
                containedObject.ContainerId = domain.ParentObjectId;
            }
            return result;
        }

        /// <summary>
        /// Public wrapper around FlattenTransform. A null transform, or one with no values, gives
        /// null.
        /// </summary>
        public static double[] TransformToTransformationMatrix(Almetia.Core.Model.Math.Transform transform)
        {
            return FlattenTransform(transform?.TransformMatrix);
        }

        public static Almetia.Core.Model.Math.Transform ToAlmetiaTransform(DomainTransform domainTransform)
        {
            // A null DomainTransform passes null to UnflattenToTransform, so the result is an
            // identity transform rather than null.
            return UnflattenToTransform(domainTransform?.ToTransformationMatrix());
        }

        /// <summary>
        /// Concatenates the rows in order and skips null rows. For example,
        /// [[1,0,0,5],[0,1,0,6],[0,0,1,7],[0,0,0,1]] gives [1,0,0,5, 0,1,0,6, 0,0,1,7, 0,0,0,1].
        /// Row lengths are not checked, so three rows of four give 12 values.
        /// </summary>
        internal static double[] FlattenTransform(System.Collections.Generic.IEnumerable<System.Collections.Generic.IList<double>> transformMatrix)
        {
            if (transformMatrix == null) return null;
            var list = new System.Collections.Generic.List<double>();
            foreach (var row in transformMatrix)
                if (row != null)
                    foreach (var v in row) list.Add(v);
            // A matrix with no values at all gives null, not an empty array.
            return list.Count > 0 ? list.ToArray() : null;
        }

        private static Almetia.Core.Model.Math.Transform UnflattenToTransform(double[] matrix)
        {
            var t = new Almetia.Core.Model.Math.Transform();
            // Fewer than 16 values, or none, gives the identity matrix. For example, 12 values
            // from a three-row matrix become the identity, and any values past index 15 are
            // ignored.
            if (matrix == null || matrix.Length < 16)
            {
                t.TransformMatrix = new System.Collections.Generic.List<System.Collections.Generic.IList<double>>
                {
                    new System.Collections.Generic.List<double> { 1, 0, 0, 0 },
                    new System.Collections.Generic.List<double> { 0, 1, 0, 0 },
                    new System.Collections.Generic.List<double> { 0, 0, 1, 0 },
                    new System.Collections.Generic.List<double> { 0, 0, 0, 1 },
                };
            }
            else
            {
                // Reads the array row-major, four values per row, which is the inverse of
                // FlattenTransform. For example, index 3 lands in row 0, column 3, and index 12 in
                // row 3, column 0.
                t.TransformMatrix = new System.Collections.Generic.List<System.Collections.Generic.IList<double>>
                {
                    new System.Collections.Generic.List<double> { matrix[0], matrix[1], matrix[2], matrix[3] },
                    new System.Collections.Generic.List<double> { matrix[4], matrix[5], matrix[6], matrix[7] },
                    new System.Collections.Generic.List<double> { matrix[8], matrix[9], matrix[10], matrix[11] },
                    new System.Collections.Generic.List<double> { matrix[12], matrix[13], matrix[14], matrix[15] },
                };
            }
            return t;
        }
    }
}
