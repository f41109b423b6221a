/*
 * Wraps a finished asset conversion and exposes at most one PNG thumbnail representation of it.
 * RepresentationsQuantity decides whether that representation exists, and MimeTypes and
 * ApplyRepresentationIds both derive from it. All three therefore agree as long as the options and
 * the thumbnail stay unchanged between calls.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using Zalsavex.Plugin.Core.Collections;
using Zalsavex.Plugin.Core.Conversions;
using Zalsavex.Plugin.Core.Conversions.Interfaces;
using Zalsavex.Plugin.Core.Conversions.Results;
using Zalsavex.Plugin.Core.Models.Domain;
using Zalsavex.Plugin.Core.Options;
using static Zalsavex.Plugin.Core.ValidationExtensions;

namespace Zalsavex.Plugin.Rhino.Conversions.Results
{
    public class RhinoAssetConversionResult : ConversionResult, IAlmetiaRepresentable
    {
        private CorePluginOptions CorePluginOptions { get; }

        /// <summary>
        /// Yields 1 only when the options report IsZalsavex2 and GetAssetWithThumbnail returns an
        /// asset. When IsZalsavex2 is false, short-circuiting skips the lookup. The value is
        /// recomputed on every access.
        /// </summary>
        public int RepresentationsQuantity
            => this.CorePluginOptions.IsZalsavex2 && this.GetAssetWithThumbnail() != null ? 1 : 0;

        public IEnumerable<DomainMimeType> MimeTypes
            => this.RepresentationsQuantity > 0 ? new[] { DomainMimeType.Png } : Array.Empty<DomainMimeType>();

        public RhinoAssetConversionResult(List<int> orderNumber, DomainObjects objects, bool isDesignAppObject, DomainChangeType changeType, CorePluginOptions corePluginOptions, List<DomainArtifact> artifacts = null)
        : base(orderNumber, objects, isDesignAppObject, changeType, artifacts, false)
        {
            this.CorePluginOptions = corePluginOptions.ThrowIfNull(nameof(corePluginOptions));
        }

        public IEnumerable<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>> ApplyRepresentationIds(IEnumerable<Guid> representationIds)
            => this.RepresentationsQuantity != 0 ? this.ApplyThumbnailRepresentationId(representationIds) : Enumerable.Empty<KeyValuePair<DomainRepresentation, ReadOnlySequence<byte>>>();
    }
}
