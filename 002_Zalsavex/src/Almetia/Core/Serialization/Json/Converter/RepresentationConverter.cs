/*
 * Converts representations between the JSON models and the core model, including binary payloads,
 * which travel as base64 text in JSON. Create requests become bare core representations that hold
 * only a MIME type and tags. Full JSON representations decode their payload into a byte sequence.
 * Core representations encode their bytes back to base64 and add author and signed URI details.
 */
using Almetia.Core.Model;
using System;
using System.Buffers;
using System.Collections.Generic;
using JSON = Almetia.Core.Serialization.Json.Model;

namespace Almetia.Core.Serialization.Json.Converter
{
    using Core = Almetia.Core.Model;

    public class RepresentationConverter
    {
        /// <summary>
        /// Converts eagerly into a new list, one core representation per request entry.
        /// </summary>
        public static IEnumerable<Core.IRepresentation> Convert(JSON.RepresentationCreateRequest representationRequest)
        {
            var representations = new List<Core.IRepresentation>();
            foreach (var representation in representationRequest.Data)
            {
                representations.Add(Convert(representation));
            }
            return representations;
        }
        /// <summary>
        /// Only MimeType and Tags are set, so RepresentationId, timestamp and data stay at their
        /// defaults.
        /// </summary>
        public static Core.IRepresentation Convert(JSON.RepresentationRequest representation)
        {
            return new Core.Representation
            {
                MimeType = representation.MimeType,
                Tags = representation.Tags,
            };
        }

        public static Core.IRepresentation Convert(JSON.Representation representation)
        {
            var res = new Core.Representation
            {
                RepresentationId = representation.RepresentationId,
                MimeType = representation.MimeType,
                CreatedTimestamp = representation.CreatedTimestamp,
                Tags = representation.Tags,
            };
            // A null or empty Base64Data leaves Data unset. Text that is not valid base64 makes
            // FromBase64String throw a FormatException. Every 4 base64 characters decode to 3
            // bytes.
            if (!String.IsNullOrEmpty(representation.Base64Data))
            {
                var data = System.Convert.FromBase64String(representation.Base64Data);
                res.Data = new ReadOnlySequence<byte>(data);
            }
            return res;
        }

        /// <summary>
        /// A null array gives null, not an empty list.
        /// </summary>
        public static List<JSON.Representation> Convert(Core.IRepresentation[] representations)
        {
            if (representations == null)
            {
                return null;
            }
            var jsonRepresentations = new List<JSON.Representation>();
            foreach (var representation in representations)
            {
                jsonRepresentations.Add(Convert(representation));
            }
            return jsonRepresentations;
        }

        public static JSON.Representation Convert(Core.IRepresentation representation)
        {
            // An empty payload becomes a null Base64Data, not an empty string. Author and
            // CreatedBy both receive the creator's display name.
            var dataBytes = representation.ToDataBytes();
            var b64Data = dataBytes.Length == 0 ? null : System.Convert.ToBase64String(dataBytes);
            return new JSON.Representation
            {
                RepresentationId = representation.RepresentationId,
                MimeType = representation.MimeType,
                Tags = representation.Tags,
                Author = representation.CreatedByUser?.DisplayName,
                CreatedBy = representation.CreatedByUser?.DisplayName,
                CreatedTimestamp = representation.CreatedTimestamp,
                SignedUri = representation.SignedUri,
                Base64Data = b64Data,
            };
        }
    }
}
