using System.Buffers;
using System.Text.Json;
using Almetia.Core.Model;
using Almetia.Core.Model.Assets;
using Almetia.Core.Serialization.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core.Models.Domain;
using ExternalModels = Zalsavex.Plugin.Core.Models.External;

namespace Zalsavex.Plugin.Core.Transport.Converters;

    /// <summary>
    /// Converts between domain Asset and Almetia Asset objects.
    /// </summary>
    public static class AssetConverter
    {
        /// <summary>
        /// Converts an Almetia ThreeDModelDynamicAsset to a domain ThreeDModelDynamicAsset.
        /// </summary>
        /// <param name="almetiaAsset">The Almetia ThreeDModelDynamicAsset to convert.</param>
        /// <returns>A domain ThreeDModelDynamicAsset, or null if input is null.</returns>
        public static DomainThreeDModelDynamicAsset? ToDomain(Almetia.Core.Model.Assets.ThreeDModelDynamicAsset? almetiaAsset)
        {
            if (almetiaAsset == null)
            {
                return null;
            }

            // Extract thumbnail from Representation using AlmetiaJsonSerializer
            DomainThumbnail? thumbnail = null;
            // The sequence is copied into a fresh array so the domain thumbnail does not depend on
            // the buffer the Almetia object holds.
            if (almetiaAsset.Thumbnail?.Data != null)
            {
                var dataBytes = almetiaAsset.Thumbnail.Data.Value;
                var thumbnailData = new byte[dataBytes.Length];
                dataBytes.CopyTo(thumbnailData);
                thumbnail = new DomainThumbnail
                {
                    Data = thumbnailData,
                    MimeType = almetiaAsset.Thumbnail.MimeType.ToDomainMimeType()
                };
            }

            // Extract contained reference IDs from ContainedMetaObjects references
            List<Guid>? containedReferenceIds = null;
            // Only AlmetiaReference entries are kept; attached objects are skipped, so ToAlmetia
            // rebuilds the list from references alone.
            var containedMetaObjects = almetiaAsset.ContainedAlmetiaObjects;
            if (containedMetaObjects != null && containedMetaObjects.Count > 0)
            {
                foreach (var containedMetaObject in containedMetaObjects)
                {
                    // Check if it's a reference (not an attached object)
                    if (containedMetaObject is AlmetiaReference reference)
                    {
                        // The list is created lazily, so it stays null when there are no
                        // references rather than being empty; ToAlmetia likewise treats null and
                        // empty the same.
                        containedReferenceIds ??= new List<Guid>();
                        containedReferenceIds.Add(reference.ObjectId);
                    }
                }
            }

            // ParentObjectId is always null here, because the Almetia asset carries no parent;
            // whoever needs the parent must set it afterwards.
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
                ContainedReferenceIds = containedReferenceIds
            };
        }

        /// <summary>
        /// Converts an Almetia Asset to a domain Asset.
        /// </summary>
        /// <param name="almetiaAsset">The Almetia Asset to convert.</param>
        /// <returns>A domain Asset, or null if input is null.</returns>
        public static Models.Domain.DomainStaticAsset? ToDomain(Almetia.Core.Model.Assets.StaticAsset? almetiaAsset)
        {
            if (almetiaAsset == null)
            {
                return null;
            }

            // An empty result becomes null below, so callers see null and never an empty array.
            var propertyBlobRepresentations = RepresentationConverter.ToDomain(almetiaAsset.PropertyBlobRepresentations).ToArray();

            return new Models.Domain.DomainStaticAsset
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
                Category = null, // No category in Almetia model
                PropertyBlobRepresentations = propertyBlobRepresentations.Length > 0 ? propertyBlobRepresentations : null,
                Width = almetiaAsset.Width,
                Height = almetiaAsset.Height
            };
        }

        /// <summary>
        /// Converts a domain ThreeDModelDynamicAsset to an Almetia ThreeDModelDynamicAsset.
        /// </summary>
        /// <param name="domainAsset">The domain ThreeDModelDynamicAsset to convert.</param>
        /// <returns>An Almetia ThreeDModelDynamicAsset, or null if input is null.</returns>
        public static Almetia.Core.Model.Assets.ThreeDModelDynamicAsset? ToAlmetia(DomainThreeDModelDynamicAsset? domainAsset)
        {
            if (domainAsset == null)
            {
                return null;
            }

            var almetiaAsset = new Almetia.Core.Model.Assets.ThreeDModelDynamicAsset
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

            // Convert thumbnail from domain Thumbnail to Almetia Representation
            if (domainAsset.Thumbnail?.Data != null)
            {
                // The byte array is wrapped, not copied, so later changes to Thumbnail.Data show
                // through in the Almetia representation.
                almetiaAsset.Thumbnail = new Representation
                {
                    Data = new ReadOnlySequence<byte>(domainAsset.Thumbnail.Data),
                    MimeType = domainAsset.Thumbnail.MimeType.GetValueOrDefault(DomainMimeType.Png).ToMimeString()
                };
            }

            // Convert ContainedReferenceIds to ContainedAlmetiaObjects directly
            if (domainAsset.ContainedReferenceIds != null && domainAsset.ContainedReferenceIds.Count > 0)
            {
                almetiaAsset.ContainedAlmetiaObjects = domainAsset.ContainedReferenceIds
                    .Select(id => (IAlmetiaObject)new AlmetiaReference(id))
                    .ToList();
            }

            return almetiaAsset;
        }

        /// <summary>
        /// Converts a domain Asset to an Almetia Asset.
        /// </summary>
        /// <param name="domainAsset">The domain Asset to convert.</param>
        /// <returns>An Almetia Asset, or null if input is null.</returns>
        public static Almetia.Core.Model.Assets.StaticAsset? ToAlmetia(Models.Domain.DomainStaticAsset? domainAsset)
        {
            if (domainAsset == null)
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
                SourceProperties = SourcePropertiesConverter.ToAlmetia(domainAsset.SourceProperties),
                PropertyBlobRepresentations = RepresentationConverter.ToAlmetia(domainAsset.PropertyBlobRepresentations).ToArray(),
                Width = domainAsset.Width,
                Height = domainAsset.Height
            };

            return almetiaAsset;
        }

        /// <summary>
        /// Converts an Almetia SheetSet to a domain SheetSet.
        /// </summary>
        /// <param name="almetiaAsset">The Almetia SheetSet to convert.</param>
        /// <returns>A domain SheetSet, or null if input is null.</returns>
        public static DomainSheetSet? ToDomain(Almetia.Core.Model.Assets.SheetSet? almetiaAsset)
        {
            if (almetiaAsset == null)
            {
                return null;
            }

            // Same thumbnail copy as for 3D model assets; the sheet set owns its own byte array.
            DomainThumbnail? thumbnail = null;
            if (almetiaAsset.Thumbnail?.Data != null)
            {
                var dataBytes = almetiaAsset.Thumbnail.Data.Value;
                var thumbnailData = new byte[dataBytes.Length];
                dataBytes.CopyTo(thumbnailData);
                thumbnail = new DomainThumbnail
                {
                    Data = thumbnailData,
                    MimeType = almetiaAsset.Thumbnail.MimeType.ToDomainMimeType()
                };
            }

            // As for 3D model assets, only references are kept, and the list stays null when there
            // are none.
            List<Guid>? containedReferenceIds = null;
            var containedMetaObjects = almetiaAsset.ContainedAlmetiaObjects;
            if (containedMetaObjects != null && containedMetaObjects.Count > 0)
            {
                foreach (var containedMetaObject in containedMetaObjects)
                {
                    if (containedMetaObject is AlmetiaReference reference)
                    {
                        containedReferenceIds ??= new List<Guid>();
                        containedReferenceIds.Add(reference.ObjectId);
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
                ContainedReferenceIds = containedReferenceIds
            };
        }

        /// <summary>
        /// Converts a domain SheetSet to an Almetia SheetSet.
        /// </summary>
        /// <param name="domainAsset">The domain SheetSet to convert.</param>
        /// <returns>An Almetia SheetSet, or null if input is null.</returns>
        public static Almetia.Core.Model.Assets.SheetSet? ToAlmetia(DomainSheetSet? domainAsset)
        {
            if (domainAsset == null)
            {
                return null;
            }

            var almetiaAsset = new Almetia.Core.Model.Assets.SheetSet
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

            if (domainAsset.Thumbnail?.Data != null)
            {
                almetiaAsset.Thumbnail = new Representation
                {
                    Data = new ReadOnlySequence<byte>(domainAsset.Thumbnail.Data),
                    MimeType = domainAsset.Thumbnail.MimeType.GetValueOrDefault(DomainMimeType.Png).ToMimeString()
                };
            }

            if (domainAsset.ContainedReferenceIds != null && domainAsset.ContainedReferenceIds.Count > 0)
            {
                almetiaAsset.ContainedAlmetiaObjects = domainAsset.ContainedReferenceIds
                    .Select(id => (IAlmetiaObject)new AlmetiaReference(id))
                    .ToList();
            }

            return almetiaAsset;
        }

        /// <summary>
        /// Converts an Almetia Sheet to a domain Sheet (single object).
        /// </summary>
        /// <param name="almetiaAsset">The Almetia Sheet to convert.</param>
        /// <returns>A domain Sheet, or null if input is null.</returns>
        public static DomainSheet? ToDomain(Almetia.Core.Model.Assets.Sheet? almetiaAsset)
        {
            if (almetiaAsset == null)
            {
                return null;
            }

            var propertyBlobRepresentations = RepresentationConverter.ToDomain(almetiaAsset.PropertyBlobRepresentations).ToArray();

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
                Height = almetiaAsset.Height
            };
        }

        /// <summary>
        /// Converts a domain Sheet to an Almetia Sheet (single object).
        /// </summary>
        /// <param name="domainAsset">The domain Sheet to convert.</param>
        /// <returns>An Almetia Sheet, or null if input is null.</returns>
        public static Almetia.Core.Model.Assets.Sheet? ToAlmetia(DomainSheet? domainAsset)
        {
            if (domainAsset == null)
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
                SourceProperties = SourcePropertiesConverter.ToAlmetia(domainAsset.SourceProperties),
                PropertyBlobRepresentations = RepresentationConverter.ToAlmetia(domainAsset.PropertyBlobRepresentations).ToArray(),
                Width = domainAsset.Width,
                Height = domainAsset.Height
            };

            return almetiaAsset;
        }

        /// <summary>
        /// Converts an Almetia ViewAsset to a domain ViewAsset.
        /// </summary>
        /// <param name="almetiaAsset">The Almetia ViewAsset to convert.</param>
        /// <returns>A domain ViewAsset, or null if input is null.</returns>
        public static Models.Domain.DomainViewAsset? ToDomain(Almetia.Core.Model.Assets.ViewAsset? almetiaAsset)
        {
            if (almetiaAsset == null)
            {
                return null;
            }

            var propertyBlobRepresentations = RepresentationConverter.ToDomain(almetiaAsset.PropertyBlobRepresentations).ToArray();
            // Scale is copied into a new object in both directions; a null scale stays null.
            var scale = almetiaAsset.Scale != null
                ? new Models.Domain.DomainScale(almetiaAsset.Scale.Factor, almetiaAsset.Scale.ScaleString)
                : null;

            return new Models.Domain.DomainViewAsset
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
                Scale = scale
            };
        }

        /// <summary>
        /// Converts a domain ViewAsset to an Almetia ViewAsset.
        /// </summary>
        /// <param name="domainAsset">The domain ViewAsset to convert.</param>
        /// <returns>An Almetia ViewAsset, or null if input is null.</returns>
        public static Almetia.Core.Model.Assets.ViewAsset? ToAlmetia(Models.Domain.DomainViewAsset? domainAsset)
        {
            if (domainAsset == null)
            {
                return null;
            }

            var almetiaAsset = new Almetia.Core.Model.Assets.ViewAsset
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
                SourceProperties = SourcePropertiesConverter.ToAlmetia(domainAsset.SourceProperties),
                PropertyBlobRepresentations = RepresentationConverter.ToAlmetia(domainAsset.PropertyBlobRepresentations).ToArray(),
                Width = domainAsset.Width,
                Height = domainAsset.Height
            };

            if (domainAsset.Scale != null)
            {
                almetiaAsset.Scale = new Almetia.Core.Model.Geometry.Scale
                {
                    Factor = domainAsset.Scale.Factor,
                    ScaleString = domainAsset.Scale.ScaleString
                };
            }

            return almetiaAsset;
        }
    }
