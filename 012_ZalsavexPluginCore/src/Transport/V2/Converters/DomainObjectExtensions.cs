/*
 * Extension methods that append serialized components for the shared parts of any DomainObject:
 * reference geometry and external properties. Reference geometry is written only for entries that
 * resolve to a plane with a non-zero normal or a cylinder with a non-zero axis and positive
 * radius, with the direction vectors normalized. External properties are split into up to seven
 * separate components, each added only when its domain counterpart is present. Callers pass in a
 * list they own, and these methods only append to it.
 */
using Google.Protobuf;
using Zalsavex.Api.V1;
using Zalsavex.Data.External.V1;
using Zalsavex.Data.Geometry.V1;
using Zalsavex.Data.Model.V1;
using Zalsavex.Plugin.Core.Domain.Data.Reference;
using Zalsavex.Plugin.Core.Extensions;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Utilities;
using System;
using System.Collections.Generic;

namespace Zalsavex.Plugin.Core.Transport.V2.Converters;

internal static class DomainObjectExtensions
{
    /// <summary>
    /// Reference geometry is appended before external properties. If ExternalProperties is null,
    /// this returns early after the reference step.
    /// </summary>
    public static void ToComponents(this DomainObject domainObject, IList<Component> components)
    {
        if (domainObject.ReferenceGeometry is { } referenceGeometry)
        {
            referenceGeometry.ToComponents(components);
        }

        if (domainObject.ExternalProperties is not { } externalProperties)
        {
            return;
        }

        externalProperties.ToComponents(components);
    }

    public static void ToComponents(this DomainReferenceGeometry referenceGeometry, IList<Component> components)
    {
        // A null or empty Entries list adds nothing.
        if (referenceGeometry.Entries is not { Count: > 0 })
        {
            return;
        }

        ReferenceGeometry reference = new();

        foreach (DomainReferenceGeometryEntry entry in referenceGeometry.Entries)
        {
            if (TryCreateEvaluatedEntry(entry) is { } evaluatedEntry)
            {
                // Entries are keyed by Id in a protobuf map. If two entries share an Id, the later
                // one replaces the earlier.
                reference.Entries[entry.Id] = evaluatedEntry;
            }
        }

        // When every entry was rejected, no empty ReferenceGeometry component is emitted.
        if (reference.Entries.Count == 0)
        {
            return;
        }

        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.ReferenceGeometry,
            Value = reference.ToByteString()
        });
    }

    /// <summary>
    /// Converts only resolved plane and infinite-cylinder geometry.
    /// </summary>
    private static ReferenceGeometryEntry? TryCreateEvaluatedEntry(DomainReferenceGeometryEntry entry)
    {
        // Plane is checked first. An entry with both a plane and a cylinder is treated as a plane,
        // and if that plane's normal is degenerate the entry is dropped without the cylinder being
        // tried.
        if (entry.Plane is { } plane)
        {
            if (TryNormalize(plane.Normal) is not { } normal)
            {
                return null;
            }

            return ToEvaluatedPlaneEntry(entry, plane, normal);
        }

        if (entry.Cylinder is { } cylinder)
        {
            // Both a zero-length axis and a radius of zero or less reject the cylinder.
            if (TryNormalize(cylinder.Axis) is not { } axis || cylinder.Radius <= 0)
            {
                return null;
            }

            return ToEvaluatedCylinderEntry(entry, cylinder, axis);
        }

        return null;
    }

    private static ReferenceGeometryEntry ToEvaluatedPlaneEntry(
        DomainReferenceGeometryEntry entry,
        Domain.Geometry.DomainPlane plane,
        DomainPoint3D normal)
    {
        // The origin is copied as given. Only the normal is normalized, so a normal of (0,0,2) is
        // written as (0,0,1).
        ReferenceGeometryEntry proto = new()
        {
            Priority = entry.Priority,
            Plane = new UnboundedPlane
            {
                Origin = new Zalsavex.Data.Geometry.V1.Point3
                {
                    X = plane.Origin.X,
                    Y = plane.Origin.Y,
                    Z = plane.Origin.Z
                },
                Normal = new UnitVector3
                {
                    X = normal.X,
                    Y = normal.Y,
                    Z = normal.Z
                }
            }
        };

        SetEntryName(proto, entry.Name);
        return proto;
    }

    private static ReferenceGeometryEntry ToEvaluatedCylinderEntry(
        DomainReferenceGeometryEntry entry,
        Domain.Geometry.DomainCylinder cylinder,
        DomainPoint3D axis)
    {
        // The radius is copied unchanged. The earlier check guarantees it is positive.
        ReferenceGeometryEntry proto = new()
        {
            Priority = entry.Priority,
            Cylinder = new UnboundedCylinder
            {
                Origin = new Zalsavex.Data.Geometry.V1.Point3
                {
                    X = cylinder.Origin.X,
                    Y = cylinder.Origin.Y,
                    Z = cylinder.Origin.Z
                },
                Axis = new UnitVector3
                {
                    X = axis.X,
                    Y = axis.Y,
                    Z = axis.Z
                },
                Radius = cylinder.Radius
            }
        };

        SetEntryName(proto, entry.Name);
        return proto;
    }

    private static void SetEntryName(ReferenceGeometryEntry entry, string name)
    {
        // A null or empty name leaves Name unset, since Google.Protobuf string fields reject null
        // assignment.
        if (!string.IsNullOrEmpty(name))
        {
            entry.Name = name;
        }
    }

    /// <summary>
    /// 0 to 3 map to Coarse, Medium, Fine and Undefined. A null value or any other number becomes
    /// Unspecified, which is different from Undefined.
    /// </summary>
    private static RevitDetailLevel ToRevitDetailLevel(int? detailLevel) => detailLevel switch
    {
        0 => RevitDetailLevel.Coarse,
        1 => RevitDetailLevel.Medium,
        2 => RevitDetailLevel.Fine,
        3 => RevitDetailLevel.Undefined,
        _ => RevitDetailLevel.Unspecified
    };

    /// <summary>
    /// Each helper adds at most one component, in this fixed order, and does nothing when its
    /// property is null.
    /// </summary>
    public static void ToComponents(this DomainExternalProperties externalProperties, IList<Component> components)
    {
        AddPluginTopLevelAssetIfPresent(externalProperties, components);
        AddRevitObjectBaseIfPresent(externalProperties, components);
        AddRevitSymbolMetadataIfPresent(externalProperties, components);
        AddRevitCategoryValueIfPresent(externalProperties, components);
        AddRevitFamilyTypeIfPresent(externalProperties, components);
        AddRhinoObjectBaseIfPresent(externalProperties, components);
        AddRevitViewMetadataIfPresent(externalProperties, components);
    }

    private static void AddPluginTopLevelAssetIfPresent(DomainExternalProperties externalProperties, IList<Component> components)
    {
        if (externalProperties.CommonTopLevelAsset is not { } commonTopLevelAsset)
        {
            return;
        }

        // Copies the three fields straight across with no null handling or conversion.
        PluginTopLevelAsset externalAsset = new()
        {
            DocumentId = commonTopLevelAsset.DocumentId,
            MacAddress = commonTopLevelAsset.Fingerprint,
            ChangesetVersion = commonTopLevelAsset.ChangesetVersion
        };

        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.PluginTopLevelAsset,
            Value = externalAsset.ToByteString()
        });
    }

    private static void AddRevitObjectBaseIfPresent(DomainExternalProperties externalProperties, IList<Component> components)
    {
        if (externalProperties.RevitObjectBase is not { } revitObjectBase)
        {
            return;
        }

        // The Guid version is stored as a byte string, the same way entity ids are.
        RevitObjectBase externalObjectBase = new()
        {
            ElementId = revitObjectBase.ElementId,
            Version = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(revitObjectBase.Version))
        };

        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.RevitObjectBase,
            Value = externalObjectBase.ToByteString()
        });
    }

    private static void AddRevitSymbolMetadataIfPresent(DomainExternalProperties externalProperties, IList<Component> components)
    {
        if (externalProperties.RevitSymbolMetadata is not { } revitSymbolMetadata)
        {
            return;
        }

        RevitSymbolMetadata externalMetadata = new()
        {
            GeometrySymbolId = revitSymbolMetadata.GeometrySymbolId,
        };

        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.RevitSymbolMetadata,
            Value = externalMetadata.ToByteString()
        });
    }

    private static void AddRevitCategoryValueIfPresent(DomainExternalProperties externalProperties, IList<Component> components)
    {
        if (externalProperties.RevitCategoryValue is not { } revitCategoryValue)
        {
            return;
        }

        // Category values the API enum does not define are stored as Unset instead of failing.
        RevitCategoryValue externalCategoryValue = new()
        {
            Value = DomainRevitCategoryToZalsavexMapper.ToZalsavex(revitCategoryValue.Value)
        };

        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.RevitCategoryValue,
            Value = externalCategoryValue.ToByteString()
        });
    }

    private static void AddRevitFamilyTypeIfPresent(DomainExternalProperties externalProperties, IList<Component> components)
    {
        if (externalProperties.RevitFamilyType is not { } revitFamilyType)
        {
            return;
        }

        // A null family or type name becomes an empty string, because protobuf string fields
        // cannot hold null.
        RevitFamilyType externalFamilyType = new()
        {
            Family = revitFamilyType.Family ?? string.Empty,
            Type = revitFamilyType.Type ?? string.Empty
        };

        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.RevitFamilyType,
            Value = externalFamilyType.ToByteString()
        });
    }

    private static void AddRhinoObjectBaseIfPresent(DomainExternalProperties externalProperties, IList<Component> components)
    {
        if (externalProperties.RhinoObjectBase is not { } rhinoObjectBase)
        {
            return;
        }

        // The Rhino object id is stored as bytes through the same Guid helper used for entity ids.
        RhinoObjectBase externalObjectBase = new()
        {
            RhinoObjectId = ByteString.CopyFrom(GuidSerializationHelper.ToBigEndianBytes(rhinoObjectBase.RhinoObjectId)),
            Hash = rhinoObjectBase.Hash
        };

        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.RhinoObjectBase,
            Value = externalObjectBase.ToByteString()
        });
    }

    private static void AddRevitViewMetadataIfPresent(DomainExternalProperties externalProperties, IList<Component> components)
    {
        if (externalProperties.RevitViewMetadata is not { } revitViewMetadata)
        {
            return;
        }

        var externalViewMetadata = new RevitViewMetadata
        {
            DetailLevel = ToRevitDetailLevel(revitViewMetadata.DetailLevel)
        };

        // When Categories is null no category entries are written, but the component is still
        // added with only the view-wide detail level.
        externalProperties.RevitViewMetadata.Categories?.ForEach(domainCategory =>
        {
            externalViewMetadata.Categories.Add(domainCategory.Key, new RevitViewCategoryData
            {
                DetailLevel = ToRevitDetailLevel(domainCategory.Value.DetailLevel),
                Visibility = domainCategory.Value.Visibility
            });
        });

        components.Add(new Component
        {
            TypeTag = ComponentTypeTags.RevitViewMetadata,
            Value = externalViewMetadata.ToByteString()
        });
    }

    private static DomainPoint3D? TryNormalize(DomainPoint3D vector)
    {
        // This is the Euclidean length. For example, (3,4,0) has length 5 and normalizes to
        // (0.6,0.8,0).
        var length = Math.Sqrt(vector.X * vector.X + vector.Y * vector.Y + vector.Z * vector.Z);

        // Lengths below 1e-10 are treated as zero so that dividing cannot produce huge or
        // non-finite components.
        if (length < 1e-10)
        {
            return null;
        }

        return new DomainPoint3D(vector.X / length, vector.Y / length, vector.Z / length);
    }
}
