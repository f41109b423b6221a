/*
 * Translates assets between the Almetia model and the plugin's domain model in both directions,
 * for five kinds: 3D model dynamic assets, static assets, sheet sets, sheets and view assets. Each
 * method first returns null for a null argument. It then copies the identity, name, property, user
 * and timestamp fields, handing external properties, source properties, users and property blob
 * representations to their own converters. The 3D model and sheet set pairs also move thumbnail
 * bytes between a ReadOnlySequence<byte> and a byte[], and flatten contained objects to a list of
 * reference IDs and back.
 */
using System;
using System.Collections.Generic;
using System.Buffers;
using System.Linq;

using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Almetia.Core.Model.Geometry;

using Zalsavex.Plugin.Core.Models.Domain;

using ThreeDModelDynamicAsset = Almetia.Core.Model.Assets.ThreeDModelDynamicAsset;

namespace Zalsavex.Plugin.Core.Transport.Converters;

public static class AssetConverter
{
    /// <summary>
    /// Builds the domain 3D model asset. ParentObjectId is always null here, and
    /// ContainedReferenceIds is null rather than empty when no references are found, so callers
    /// must handle a null list.
    /// </summary>
    public static DomainThreeDModelDynamicAsset ToDomain(ThreeDModelDynamicAsset almetiaAsset)
    {
        if (almetiaAsset is null)
        {
            return null;
        }

        // Convert Thumbnail
        DomainThumbnail? thumbnail = null;
        // A null Thumbnail and a Thumbnail whose Data is null both leave thumbnail null. Data is a
        // nullable sequence, which is why .Value is read inside the branch.
        if (almetiaAsset.Thumbnail?.Data != null)
        {
            // Copy bytes from ReadOnlySequence<byte> to byte[]
            var sequence = almetiaAsset.Thumbnail.Data.Value;
            // The sequence may span several segments. Sizing the array from the total Length and
            // copying flattens them: segments of 3 and 5 bytes give one 8-byte array. The new
            // array does not share memory with the Almetia buffer.
            var dataArray = new byte[sequence.Length];
            sequence.CopyTo(dataArray);

            thumbnail = new DomainThumbnail
            {
                Data = dataArray,
                MimeType = almetiaAsset.Thumbnail.MimeType.ToDomainMimeType()
            };
        }

        // Extract ContainedAlmetiaObjects IDs
        List<Guid> containedIds = null;
        IList<IAlmetiaObject> contained = almetiaAsset.ContainedAlmetiaObjects;
        // Only AlmetiaReference entries are kept as IDs; any other contained object is skipped, so
        // converting back rebuilds references only.
        if (contained?.Count > 0)
        {
            foreach (var item in contained)
            {
                if (item is AlmetiaReference refObj)
                {
                    // The list is created only on the first reference. Contents of [reference A,
                    // other object, reference B] give [A, B], and contents with no reference at
                    // all leave it null.
                    containedIds ??= new List<Guid>();
                    containedIds.Add(refObj.ObjectId);
                }
            }
        }

        // ObjectId and the timestamps pass through unchanged. A null Almetia name stays null here,
        // unlike the ToAlmetia direction, which substitutes an empty string.
        return new DomainThreeDModelDynamicAsset
        {
            ObjectId = almetiaAsset.ObjectId,
            Name = almetiaAsset.Name,
            ParentObjectId = null,
            Properties = almetiaAsset.Properties,
            ExternalProperties = ExternalPropertiesConverter.ToDomain(almetiaAsset.ExternalProperties),
            CreatedByUser = UserConverter.ToDomain(almetiaAsset.CreatedByUser),
            CreatedTimestamp = almetiaAsset.CreatedTimestamp,
            ModifiedByUser = UserConverter.ToDomain(almetiaAsset.ModifiedByUser),
            ModifiedTimestamp = almetiaAsset.ModifiedTimestamp,
            Thumbnail = thumbnail,
            SourceProperties = SourcePropertiesConverter.ToDomain(almetiaAsset.SourceProperties),

            ContainedReferenceIds = containedIds
        };
    }

    /// <summary>
    /// Builds the domain static asset. ParentObjectId and Category are always null. The static
    /// ToAlmetia does not read Category, so a category set on the domain side never reaches
    /// Almetia.
    /// </summary>
    public static DomainStaticAsset ToDomain(StaticAsset almetiaAsset)
    {
        if (almetiaAsset is null)
        {
            return null;
        }

        // The converted representations are materialised so their count can be checked. The
        // initializer below stores an empty result as null, so callers see null rather than an
        // empty array.
        DomainRepresentation[] propertyBlobRepresentations = RepresentationConverter
            .ToDomain(almetiaAsset.PropertyBlobRepresentations).ToArray();

        DomainStaticAsset domainAsset = new()
        {
            ObjectId = almetiaAsset.ObjectId,
            Name = almetiaAsset.Name,
            MimeType = almetiaAsset.MimeType.ToDomainMimeType(),
            ParentObjectId = null,
            Properties = almetiaAsset.Properties,
            ExternalProperties = ExternalPropertiesConverter.ToDomain(almetiaAsset.ExternalProperties),
            SourceProperties = SourcePropertiesConverter.ToDomain(almetiaAsset.SourceProperties),
            CreatedByUser = UserConverter.ToDomain(almetiaAsset.CreatedByUser),
            CreatedTimestamp = almetiaAsset.CreatedTimestamp,
            ModifiedByUser = UserConverter.ToDomain(almetiaAsset.ModifiedByUser),
            ModifiedTimestamp = almetiaAsset.ModifiedTimestamp,

            Category = null,

            PropertyBlobRepresentations = propertyBlobRepresentations.Length > 0 ? propertyBlobRepresentations : null,
            Width = almetiaAsset.Width,
            Height = almetiaAsset.Height
        };

        return domainAsset;
    }

    /// <summary>
    /// Builds the Almetia 3D model asset. A null domain Name becomes an empty string, so a round
    /// trip turns a null name into "".
    /// </summary>
    public static ThreeDModelDynamicAsset ToAlmetia(DomainThreeDModelDynamicAsset domainAsset)
    {
        if (domainAsset is null)
        {
            return null;
        }

        var almetiaAsset = new ThreeDModelDynamicAsset
        {
            ObjectId = domainAsset.ObjectId,
            Name = domainAsset.Name ?? string.Empty,
            Properties = domainAsset.Properties,
            ExternalProperties = ExternalPropertiesConverter.ToAlmetia(domainAsset.ExternalProperties),
            CreatedByUser = UserConverter.ToAlmetia(domainAsset.CreatedByUser),
            CreatedTimestamp = domainAsset.CreatedTimestamp,
            ModifiedByUser = UserConverter.ToAlmetia(domainAsset.ModifiedByUser),
            ModifiedTimestamp = domainAsset.ModifiedTimestamp,
            SourceProperties = SourcePropertiesConverter.ToAlmetia(domainAsset.SourceProperties)
        };

        // Convert Thumbnail
        if (domainAsset.Thumbnail?.Data != null)
        {
            // The ReadOnlySequence is built over the domain byte array itself, so the Almetia
            // thumbnail and the domain thumbnail share that memory, and later writes to the array
            // show through. A missing MIME type falls back to Png: thumbnail data with MimeType
            // null is sent as the Png MIME string.
            almetiaAsset.Thumbnail = new Representation
            {
                Data = new System.Buffers.ReadOnlySequence<byte>(domainAsset.Thumbnail.Data),
                MimeType = domainAsset.Thumbnail.MimeType.GetValueOrDefault(DomainMimeType.Png).ToMimeString()
            };
        }

        // Convert ContainedReferenceIds
        var containedIds = domainAsset.ContainedReferenceIds;
        // ContainedAlmetiaObjects is assigned only when there is at least one ID. A null or empty
        // list leaves whatever the new asset starts with.
        if (containedIds?.Count > 0)
        {
            almetiaAsset.ContainedAlmetiaObjects = containedIds
                .Select(id => (IAlmetiaObject)new AlmetiaReference(id))
                .ToList();
        }

        return almetiaAsset;
    }

    /// <summary>
    /// Builds the Almetia static asset. The domain Category is not carried over, and a null Name
    /// becomes an empty string.
    /// </summary>
    public static StaticAsset ToAlmetia(DomainStaticAsset domainAsset)
    {
        if (domainAsset is null)
        {
            return null;
        }

        var almetiaAsset = new StaticAsset
        {
            ObjectId = domainAsset.ObjectId,
            Name = domainAsset.Name ?? string.Empty,
            MimeType = domainAsset.MimeType.ToMimeStringOrEmpty(),
            Properties = domainAsset.Properties,
            CreatedByUser = UserConverter.ToAlmetia(domainAsset.CreatedByUser),
            CreatedTimestamp = domainAsset.CreatedTimestamp,
            ModifiedByUser = UserConverter.ToAlmetia(domainAsset.ModifiedByUser),
            ModifiedTimestamp = domainAsset.ModifiedTimestamp,
            ExternalProperties = ExternalPropertiesConverter.ToAlmetia(domainAsset.ExternalProperties),
            SourceProperties = SourcePropertiesConverter.ToAlmetia(domainAsset.SourceProperties)
        };

        // Convert PropertyBlobRepresentations
        var representations = RepresentationConverter.ToAlmetia(domainAsset.PropertyBlobRepresentations).ToArray();
        almetiaAsset.PropertyBlobRepresentations = representations;
        almetiaAsset.Width = domainAsset.Width;
        almetiaAsset.Height = domainAsset.Height;

        return almetiaAsset;
    }

    /// <summary>
    /// Builds the domain sheet set with the same thumbnail copy and reference-ID extraction as the
    /// 3D model conversion. Unlike that conversion, it does not set ParentObjectId.
    /// </summary>
    public static DomainSheetSet ToDomain(Almetia.Core.Model.Assets.SheetSet almetiaAsset)
    {
        if (almetiaAsset is null)
        {
            return null;
        }

        // Convert Thumbnail
        DomainThumbnail? thumbnail = null;
        if (almetiaAsset.Thumbnail?.Data != null)
        {
            // Copy bytes from ReadOnlySequence<byte> to byte[]
            var sequence = almetiaAsset.Thumbnail.Data.Value;
            var dataArray = new byte[sequence.Length];
            sequence.CopyTo(dataArray);

            thumbnail = new DomainThumbnail
            {
                Data = dataArray,
                MimeType = almetiaAsset.Thumbnail.MimeType.ToDomainMimeType()
            };
        }

        // Extract ContainedAlmetiaObjects IDs
        List<Guid> containedIds = null;
        IList<IAlmetiaObject> contained = almetiaAsset.ContainedAlmetiaObjects;
        if (contained?.Count > 0)
        {
            foreach (var item in contained)
            {
                if (item is AlmetiaReference refObj)
                {
                    // The list is allocated lazily here as well, so a sheet set whose contained
                    // objects include no AlmetiaReference yields a null ContainedReferenceIds.
                    containedIds ??= new List<Guid>();
                    containedIds.Add(refObj.ObjectId);
                }
            }
        }

        return new DomainSheetSet
        {
            ObjectId = almetiaAsset.ObjectId,
            Name = almetiaAsset.Name,
            Properties = almetiaAsset.Properties,
            ExternalProperties = ExternalPropertiesConverter.ToDomain(almetiaAsset.ExternalProperties),
            CreatedByUser = UserConverter.ToDomain(almetiaAsset.CreatedByUser),
            CreatedTimestamp = almetiaAsset.CreatedTimestamp,
            ModifiedByUser = UserConverter.ToDomain(almetiaAsset.ModifiedByUser),
            ModifiedTimestamp = almetiaAsset.ModifiedTimestamp,
            Thumbnail = thumbnail,
            SourceProperties = SourcePropertiesConverter.ToDomain(almetiaAsset.SourceProperties),
            ContainedReferenceIds = containedIds,
        };
    }

    public static SheetSet ToAlmetia(DomainSheetSet domainAsset)
    {
        if (domainAsset is null) return null;

        var almetiaAsset = new SheetSet
        {
            ObjectId = domainAsset.ObjectId,
            Name = domainAsset.Name ?? string.Empty,
            Properties = domainAsset.Properties,
            ExternalProperties = ExternalPropertiesConverter.ToAlmetia(domainAsset.ExternalProperties),
            CreatedByUser = UserConverter.ToAlmetia(domainAsset.CreatedByUser),
            CreatedTimestamp = domainAsset.CreatedTimestamp,
            ModifiedByUser = UserConverter.ToAlmetia(domainAsset.ModifiedByUser),
            ModifiedTimestamp = domainAsset.ModifiedTimestamp,
            SourceProperties = SourcePropertiesConverter.ToAlmetia(domainAsset.SourceProperties)
        };

        // Convert Thumbnail
        if (domainAsset.Thumbnail?.Data != null)
        {
            almetiaAsset.Thumbnail = new Representation
            {
                Data = new System.Buffers.ReadOnlySequence<byte>(domainAsset.Thumbnail.Data),
                MimeType = domainAsset.Thumbnail.MimeType.GetValueOrDefault(DomainMimeType.Png).ToMimeString()
            };
        }

        // Convert ContainedReferenceIds
        var containedIds = domainAsset.ContainedReferenceIds;
        // A null or empty ID list skips the assignment, leaving ContainedAlmetiaObjects as the new
        // SheetSet starts.
        if (containedIds?.Count > 0)
        {
            almetiaAsset.ContainedAlmetiaObjects = containedIds
                .Select(id => (IAlmetiaObject)new AlmetiaReference(id))
                .ToList();
        }

        return almetiaAsset;
    }

    /// <summary>
    /// Sheet conversion carries the MIME type, the representations, Width and Height. It reads no
    /// thumbnail and no contained objects.
    /// </summary>
    public static DomainSheet ToDomain(Almetia.Core.Model.Assets.Sheet almetiaAsset)
    {
        if (almetiaAsset is null) return null;

        // As with static assets and views, an empty representation result becomes null in the
        // initializer below.
        DomainRepresentation[] propertyBlobRepresentations = RepresentationConverter.ToDomain(almetiaAsset.PropertyBlobRepresentations).ToArray();
        return new DomainSheet
        {
            ObjectId = almetiaAsset.ObjectId,
            Name = almetiaAsset.Name,
            MimeType = almetiaAsset.MimeType.ToDomainMimeType(),
            Properties = almetiaAsset.Properties,
            ExternalProperties = ExternalPropertiesConverter.ToDomain(almetiaAsset.ExternalProperties),
            SourceProperties = SourcePropertiesConverter.ToDomain(almetiaAsset.SourceProperties),
            CreatedByUser = UserConverter.ToDomain(almetiaAsset.CreatedByUser),
            CreatedTimestamp = almetiaAsset.CreatedTimestamp,
            ModifiedByUser = UserConverter.ToDomain(almetiaAsset.ModifiedByUser),
            ModifiedTimestamp = almetiaAsset.ModifiedTimestamp,
            PropertyBlobRepresentations = propertyBlobRepresentations.Length > 0 ? propertyBlobRepresentations : null,
            Width = almetiaAsset.Width,
            Height = almetiaAsset.Height,
        };
    }

    /// <summary>
    /// A null domain Name becomes an empty string. MimeType goes through ToMimeStringOrEmpty, with
    /// no Png fallback like the one the thumbnail conversions use.
    /// </summary>
    public static Almetia.Core.Model.Assets.Sheet ToAlmetia(DomainSheet domainAsset)
    {
        if (domainAsset is null)
        {
            return null;
        }

        var almetiaAsset = new Almetia.Core.Model.Assets.Sheet
        {
            ObjectId = domainAsset.ObjectId,
            Name = domainAsset.Name ?? string.Empty,
            MimeType = domainAsset.MimeType.ToMimeStringOrEmpty(),
            Properties = domainAsset.Properties,
            CreatedByUser = UserConverter.ToAlmetia(domainAsset.CreatedByUser),
            CreatedTimestamp = domainAsset.CreatedTimestamp,
            ModifiedByUser = UserConverter.ToAlmetia(domainAsset.ModifiedByUser),
            ModifiedTimestamp = domainAsset.ModifiedTimestamp,
            ExternalProperties = ExternalPropertiesConverter.ToAlmetia(domainAsset.ExternalProperties),
            SourceProperties = SourcePropertiesConverter.ToAlmetia(domainAsset.SourceProperties)
        };

        // Convert PropertyBlobRepresentations
        var representations = RepresentationConverter.ToAlmetia(domainAsset.PropertyBlobRepresentations).ToArray();
        // Assigned even when empty, so an Almetia sheet built here never gets a null
        // PropertyBlobRepresentations.
        almetiaAsset.PropertyBlobRepresentations = representations;
        almetiaAsset.Width = domainAsset.Width;
        almetiaAsset.Height = domainAsset.Height;

        return almetiaAsset;
    }


    /// <summary>
    /// Builds the domain view, which carries the same fields as a sheet plus a scale.
    /// </summary>
    public static DomainViewAsset ToDomain(ViewAsset almetiaAsset)
    {
        if (almetiaAsset is null) return null;

        DomainRepresentation[] propertyBlobRepresentations = RepresentationConverter.ToDomain(almetiaAsset.PropertyBlobRepresentations).ToArray();
        // A present scale is rebuilt as a new DomainScale from its Factor and ScaleString, so a
        // Factor of 0.5 gives a DomainScale with 0.5 and the same string. A missing scale stays
        // null.
        DomainScale? scale = almetiaAsset.Scale is not null
            ? new DomainScale(almetiaAsset.Scale.Factor, almetiaAsset.Scale.ScaleString)
            : null;
        return new DomainViewAsset
        {
            ObjectId = almetiaAsset.ObjectId,
            Name = almetiaAsset.Name,
            MimeType = almetiaAsset.MimeType.ToDomainMimeType(),
            Properties = almetiaAsset.Properties,
            ExternalProperties = ExternalPropertiesConverter.ToDomain(almetiaAsset.ExternalProperties),
            SourceProperties = SourcePropertiesConverter.ToDomain(almetiaAsset.SourceProperties),
            CreatedByUser = UserConverter.ToDomain(almetiaAsset.CreatedByUser),
            CreatedTimestamp = almetiaAsset.CreatedTimestamp,
            ModifiedByUser = UserConverter.ToDomain(almetiaAsset.ModifiedByUser),
            ModifiedTimestamp = almetiaAsset.ModifiedTimestamp,
            PropertyBlobRepresentations = propertyBlobRepresentations.Length > 0 ? propertyBlobRepresentations : null,
            Width = almetiaAsset.Width,
            Height = almetiaAsset.Height,
            Scale = scale,
        };
    }

    /// <summary>
    /// Builds the Almetia view. The representations, dimensions and scale are set after the
    /// initializer, and the scale only when the domain asset has one.
    /// </summary>
    public static ViewAsset ToAlmetia(DomainViewAsset domainAsset)
    {
        if (domainAsset is null)
        {
            return null;
        }

        var almetiaAsset = new ViewAsset
        {
            ObjectId = domainAsset.ObjectId,
            Name = domainAsset.Name ?? string.Empty,
            MimeType = domainAsset.MimeType.ToMimeStringOrEmpty(),
            Properties = domainAsset.Properties,
            CreatedByUser = UserConverter.ToAlmetia(domainAsset.CreatedByUser),
            CreatedTimestamp = domainAsset.CreatedTimestamp,
            ModifiedByUser = UserConverter.ToAlmetia(domainAsset.ModifiedByUser),
            ModifiedTimestamp = domainAsset.ModifiedTimestamp,
            ExternalProperties = ExternalPropertiesConverter.ToAlmetia(domainAsset.ExternalProperties),
            SourceProperties = SourcePropertiesConverter.ToAlmetia(domainAsset.SourceProperties)
        };

        // Convert PropertyBlobRepresentations
        var representations = RepresentationConverter.ToAlmetia(domainAsset.PropertyBlobRepresentations).ToArray();
        almetiaAsset.PropertyBlobRepresentations = representations;
        almetiaAsset.Width = domainAsset.Width;
        almetiaAsset.Height = domainAsset.Height;

        // Without a domain scale nothing is assigned, so Scale keeps whatever a new ViewAsset
        // starts with and is not explicitly cleared.
        if (domainAsset.Scale is not null)
        {
            // A fresh Almetia scale object is built from the two fields, so the Almetia view never
            // holds the domain scale instance itself.
            almetiaAsset
                .Scale = new()
                {
                    Factor = domainAsset.Scale.Factor,
                    ScaleString = domainAsset.Scale.ScaleString,
                };
        }

        return almetiaAsset;
    }
}
