/*
 * Converts representations between REST requests, the JSON model and the core model; binary data
 * travels as Base64 text on the JSON side and as a byte sequence on the core side.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Almetia.Core.Model;
using Almetia.Core.Serialization.Json.REST;
using Representation = Almetia.Core.Serialization.Json.Model.Representation;

namespace Almetia.Core.Serialization.Json.Converter
{
    public class RepresentationConverter
    {
        /// <summary>
        /// Converts each request item in order into a core representation that holds only the mime
        /// type and tags.
        /// </summary>
        public static IEnumerable<IRepresentation> Convert(RepresentationCreateRequest representationRequest)
        {
            var representations = new List<IRepresentation>();
            foreach (var item in representationRequest.Data)
            {
                representations.Add(Convert(item));
            }

            return representations;
        }

        public static IRepresentation Convert(RepresentationRequest representation)
        {
            return new Almetia.Core.Model.Representation()
            {
                MimeType = representation.MimeType,
                Tags = representation.Tags
            };
        }

        public static IRepresentation Convert(Serialization.Json.Model.Representation representation)
        {
            var rep = new Almetia.Core.Model.Representation
            {
                RepresentationId = representation.RepresentationId,
                MimeType = representation.MimeType,
                CreatedTimestamp = representation.CreatedTimestamp,
                Tags = representation.Tags
            };
            // Empty or null Base64Data leaves Data unset; otherwise the text is decoded, and
            // malformed Base64 makes FromBase64String throw a FormatException.
            if (!string.IsNullOrEmpty(representation.Base64Data))
            {
                var data = System.Convert.FromBase64String(representation.Base64Data);
                rep.Data = new System.Buffers.ReadOnlySequence<byte>(data);
            }
            return rep;
        }

        /// <summary>
        /// A null array maps to null, while an empty array gives an empty list.
        /// </summary>
        public static List<Representation>? Convert(IRepresentation[]? representations)
        {
            if (representations == null)
                return null;

            var list = new List<Representation>();
            foreach (var representation in representations)
            {
                list.Add(Convert(representation));
            }
            return list;
        }

        public static Representation Convert(IRepresentation representation)
        {
            // Payload bytes come from ToDataBytes; a zero-length result is written as null
            // Base64Data, so empty content is left out rather than sent as an empty string. Author
            // and CreatedBy both take the creating user's display name, or null when no user is
            // attached.
            var data = representation.ToDataBytes();
            return new Representation
            {
                RepresentationId = representation.RepresentationId,
                MimeType = representation.MimeType,
                Tags = representation.Tags,
                Author = representation.CreatedByUser?.DisplayName,
                CreatedBy = representation.CreatedByUser?.DisplayName,
                CreatedTimestamp = representation.CreatedTimestamp,
                SignedUri = representation.SignedUri,
                Base64Data = data.Length == 0 ? null : System.Convert.ToBase64String(data)
            };
        }
    }
}
