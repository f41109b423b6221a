/*
 * Turns a domain object's optional reference geometry and external properties into serialized
 * protobuf components, appending them to a caller-supplied list. Reference geometry entries are
 * validated, normalized and packed into one ReferenceGeometry component, and only if at least one
 * entry survives. Each external property that is present becomes its own component, in a fixed
 * order set by the ToComponents overload for external properties. Absent or empty inputs add
 * nothing, so callers can pass a list that already holds other components and simply get extras
 * appended.
 */
using System;
using System.Collections.Generic;
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.External.V1;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Services.StandardLibrary;
using Zalsavex.Plugin.Core.Utilities;
using DomainPlane = Zalsavex.Plugin.Core.Domain.Geometry.DomainPlane;
using DomainCylinder = Zalsavex.Plugin.Core.Domain.Geometry.DomainCylinder;
using ZalsavexRevitCategory = Zalsavex.Data.External.V1.RevitCategory;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters
{
    internal static class DomainObjectExtensions
    {
        /// <summary>
        /// Appends reference geometry components first and external property components after them;
        /// either part is skipped when null, so an object with neither leaves the list unchanged.
        /// </summary>
        public static void ToComponents(this DomainObject domainObject, IList<Component> components)
        {            
            var referenceGeometry = domainObject.ReferenceGeometry;
            referenceGeometry?.ToComponents(components);
            
            var externalProperties = domainObject.ExternalProperties;
            externalProperties?.ToComponents(components);
        }

        public static void ToComponents(this DomainReferenceGeometry referenceGeometry, IList<Component> components)
        {
            // A null or empty entry collection produces no component at all rather than an empty
            // ReferenceGeometry.
            if (referenceGeometry.Entries == null || referenceGeometry.Entries.Count == 0)
            {
                return;
            }

            var zalsavexReferenceGeometry = new ReferenceGeometry();
            foreach (var entry in referenceGeometry.Entries)
            {
                // Entries with no usable shape come back as null and are dropped here, so a bad
                // entry does not block the others.
                var evaluatedEntry = TryCreateEvaluatedEntry(entry);
                if (evaluatedEntry != null)
                {
                    // The map is keyed by entry Id and written through the indexer, so a repeated
                    // Id overwrites the earlier entry and the last one wins.
                    zalsavexReferenceGeometry.Entries[entry.Id] = evaluatedEntry;
                }
            }

            // If every entry was rejected, no component is added, matching the empty-input case
            // above.
            if (zalsavexReferenceGeometry.Entries.Count == 0)
            {
                return;
            }

            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.ReferenceGeometry,
                Value = zalsavexReferenceGeometry.ToByteString()
            });
        }        

        public static void ToComponents(this DomainExternalProperties externalProperties, IList<Component> components)
        {
            // The call order fixes the order of the appended components; each helper returns early
            // when its property is null.
            AddPluginTopLevelAssetIfPresent(externalProperties, components);
            AddRevitObjectBaseIfPresent(externalProperties, components);
            AddRevitSymbolMetadataIfPresent(externalProperties, components);
            AddRevitCategoryValueIfPresent(externalProperties, components);
            AddRevitFamilyTypeIfPresent(externalProperties, components);
            AddRhinoObjectBaseIfPresent(externalProperties, components);
            AddRevitViewMetadataIfPresent(externalProperties, components);           
        }

        /// <summary>
        /// A plane is checked before a cylinder, so an entry carrying both is emitted as a plane,
        /// and if that plane's normal is degenerate the entry is dropped without falling back to
        /// the cylinder. An entry with neither shape yields null.
        /// </summary>
        private static ReferenceGeometryEntry? TryCreateEvaluatedEntry(DomainReferenceGeometryEntry entry)
        {
            if (entry.Plane != null)
            {
                var normalizedNormal = TryNormalize(entry.Plane.Normal);
                if (!normalizedNormal.HasValue)
                {
                    return null;
                }

                return ToEvaluatedPlaneEntry(entry, entry.Plane, normalizedNormal.Value);
            }

            if (entry.Cylinder != null)
            {
                var normalizedAxis = TryNormalize(entry.Cylinder.Axis);
                // A cylinder needs both a non-degenerate axis and a strictly positive radius; a
                // zero or negative radius drops the entry.
                if (!normalizedAxis.HasValue || entry.Cylinder.Radius <= 0)
                {
                    return null;
                }

                return ToEvaluatedCylinderEntry(entry, entry.Cylinder, normalizedAxis.Value);
            }

            return null;
        }

        private static ReferenceGeometryEntry ToEvaluatedPlaneEntry(DomainReferenceGeometryEntry entry, DomainPlane plane, DomainPoint3D normalizedNormal)
        {
            // The origin is copied as is, while the normal is the already normalized vector, since
            // the target type is a unit vector.
            var zalsavexEntry = new ReferenceGeometryEntry
            {
                Priority = entry.Priority,
                Plane = new UnboundedPlane
                {
                    Origin = new Point3
                    {
                        X = plane.Origin.X,
                        Y = plane.Origin.Y,
                        Z = plane.Origin.Z
                    },
                    Normal = new UnitVector3
                    {
                        X = normalizedNormal.X,
                        Y = normalizedNormal.Y,
                        Z = normalizedNormal.Z
                    }
                }
            };

            SetEntryName(zalsavexEntry, entry.Name);

            return zalsavexEntry;
        }

        private static ReferenceGeometryEntry ToEvaluatedCylinderEntry(DomainReferenceGeometryEntry entry, DomainCylinder cylinder, DomainPoint3D normalizedAxis)
        {
            var zalsavexEntry = new ReferenceGeometryEntry
            {
                Priority = entry.Priority,
                Cylinder = new UnboundedCylinder
                {
                    Origin = new Point3
                    {
                        X = cylinder.Origin.X,
                        Y = cylinder.Origin.Y,
                        Z = cylinder.Origin.Z
                    },
                    Axis = new UnitVector3
                    {
                        X = normalizedAxis.X,
                        Y = normalizedAxis.Y,
                        Z = normalizedAxis.Z
                    },
                    Radius = cylinder.Radius
                }
            };

            SetEntryName(zalsavexEntry, entry.Name);

            return zalsavexEntry;
        }

        /// <summary>
        /// Sets the name on a Zalsavex ReferenceGeometryEntry, but only if <paramref name="name"/> is non-null and non-empty.
        /// </summary>
        private static void SetEntryName(ReferenceGeometryEntry entry, string? name)
        {
            // Generated protobuf string setters reject null, so null or empty names are skipped
            // and the field keeps its default.
            if (!string.IsNullOrEmpty(name))
            {
                entry.Name = name!;
            }
        }

        private static RevitDetailLevel ToRevitDetailLevel(int? detailLevel)
        {
            // Maps the stored integer onto the proto enum, e.g. 2 becomes Fine; null or any value
            // outside 0 to 3 becomes Unspecified.
            return detailLevel switch
            {
                0 => RevitDetailLevel.Coarse,
                1 => RevitDetailLevel.Medium,
                2 => RevitDetailLevel.Fine,
                3 => RevitDetailLevel.Undefined,
                _ => RevitDetailLevel.Unspecified
            };
        }

        private static void AddPluginTopLevelAssetIfPresent(DomainExternalProperties externalProperties, IList<Component> components)
        {
            if (externalProperties.CommonTopLevelAsset == null)
                return;

            // The domain Fingerprint value is written into the proto's MacAddress field.
            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.PluginTopLevelAsset,
                Value = new PluginTopLevelAsset
                {
                    DocumentId   = externalProperties.CommonTopLevelAsset.DocumentId,
                    MacAddress        = externalProperties.CommonTopLevelAsset.Fingerprint,
                    ChangesetVersion = externalProperties.CommonTopLevelAsset.ChangesetVersion
                }.ToByteString()
            });
        }

        private static void AddRevitObjectBaseIfPresent(DomainExternalProperties externalProperties, IList<Component> components)
        {
            if (externalProperties.RevitObjectBase == null)
                return;

            var revitBase = externalProperties.RevitObjectBase;
            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.RevitObjectBase,
                Value = new RevitObjectBase
                {
                    ElementId = revitBase.ElementId,
                    Version = ByteString.CopyFrom(revitBase.Version.ToBigEndianBytes())
                }.ToByteString()
            });
        }

        private static void AddRevitSymbolMetadataIfPresent(DomainExternalProperties externalProperties, IList<Component> components)
        {
            if (externalProperties.RevitSymbolMetadata == null)
                return;

            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.RevitSymbolMetadata,
                Value = new RevitSymbolMetadata
                {
                    GeometrySymbolId = externalProperties.RevitSymbolMetadata.GeometrySymbolId
                }.ToByteString()
            });
        }

        private static void AddRevitCategoryValueIfPresent(DomainExternalProperties externalProperties, IList<Component> components)
        {
            if (externalProperties.RevitCategoryValue == null)
                return;

            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.RevitCategoryValue,
                Value = new RevitCategoryValue
                {
                    Value = DomainRevitCategoryToZalsavexMapper.ToZalsavex(externalProperties.RevitCategoryValue.Value)
                }.ToByteString()
            });
        }

        private static void AddRevitFamilyTypeIfPresent(DomainExternalProperties externalProperties, IList<Component> components)
        {
            if (externalProperties.RevitFamilyType == null)
                return;

            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.RevitFamilyType,
                Value = new RevitFamilyType
                {
                    Family = externalProperties.RevitFamilyType.Family ?? string.Empty,
                    Type = externalProperties.RevitFamilyType.Type ?? string.Empty
                }.ToByteString()
            });
        }

        private static void AddRhinoObjectBaseIfPresent(DomainExternalProperties externalProperties, IList<Component> components)
        {
            if (externalProperties.RhinoObjectBase == null)
                return;

            var rhinoBase = externalProperties.RhinoObjectBase;
            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.RhinoObjectBase,
                Value = new RhinoObjectBase
                {
                    RhinoObjectId = ByteString.CopyFrom(rhinoBase.RhinoObjectId.ToBigEndianBytes()),
                    Hash = rhinoBase.Hash
                }.ToByteString()
            });
        }

        private static void AddRevitViewMetadataIfPresent(DomainExternalProperties externalProperties, IList<Component> components)
        {
            if (externalProperties.RevitViewMetadata == null)
                return;

            var viewMetadata = externalProperties.RevitViewMetadata;
            var metadata = new RevitViewMetadata
            {
                DetailLevel = ToRevitDetailLevel(viewMetadata.DetailLevel),
            };
            
            var categories = externalProperties.RevitViewMetadata.Categories;
            // With null categories, the metadata is still emitted with only its top-level detail
            // level. Protobuf MapField.Add throws on a repeated key, so the source keys must be
            // distinct.
            categories?.ForEach(domainCategory =>
            {
                metadata.Categories.Add(domainCategory.Key, new RevitViewCategoryData
                    {
                        DetailLevel = ToRevitDetailLevel(domainCategory.Value.DetailLevel),
                        Visibility = domainCategory.Value.Visibility
                    });
                });

            components.Add(new Component
            {
                TypeTag = ComponentTypeTags.RevitViewMetadata,
                Value = metadata.ToByteString()
            });
        }

        private static DomainPoint3D? TryNormalize(DomainPoint3D vector)
        {
            // Example: (3, 4, 0) has magnitude 5 and normalizes to (0.6, 0.8, 0); a zero vector
            // has magnitude 0 and returns null.
            var magnitude = Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z);
            // Magnitudes below this threshold are treated as zero, so near-zero vectors are
            // rejected instead of producing huge or NaN components.
            if (magnitude < 1e-10)
                return null;

            return new DomainPoint3D(
                vector.X / magnitude,
                vector.Y / magnitude,
                vector.Z / magnitude);
        }
    }
}
